using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Services.RootChanges;

/// <summary>One run of lines that differs between the original and the current text. Lines keep
/// their line break, so putting them back gives the text byte for byte.</summary>
public sealed class ChangeHunk
{
    public int OriginalStart { get; init; }
    public int CurrentStart { get; init; }
    public IReadOnlyList<string> OriginalLines { get; init; } = [];
    public IReadOnlyList<string> CurrentLines { get; init; } = [];
    /// <summary>Names this hunk of these two texts: a keep or undo asked on other texts is refused.</summary>
    public string Hash { get; init; } = "";
}

/// <summary>The line diff (Myers) behind the review of a root, and keeping or undoing one hunk.</summary>
public static class RootChangeHunks
{
    public static IReadOnlyList<ChangeHunk> Compute(string original, string current)
    {
        var a = Lines(original);
        var b = Lines(current);
        var hunks = new List<ChangeHunk>();
        int i = 0, j = 0;
        foreach (var (mi, mj) in Matches(a, b).Append((a.Count, b.Count)))
        {
            if (mi > i || mj > j)
            {
                var removed = a.GetRange(i, mi - i);
                var added = b.GetRange(j, mj - j);
                hunks.Add(new ChangeHunk
                {
                    OriginalStart = i, CurrentStart = j, OriginalLines = removed, CurrentLines = added,
                    Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        $"{i}:{j}\0{string.Concat(removed)}\0{string.Concat(added)}")))[..16].ToLowerInvariant(),
                });
            }
            i = mi + 1;
            j = mj + 1;
        }
        return hunks;
    }

    /// <summary>The original with the hunk's current lines in place: the hunk is accepted.</summary>
    public static string Keep(string original, ChangeHunk hunk)
        => Replace(original, hunk.OriginalStart, hunk.OriginalLines.Count, hunk.CurrentLines);

    /// <summary>The current text with the hunk's original lines back.</summary>
    public static string Undo(string current, ChangeHunk hunk)
        => Replace(current, hunk.CurrentStart, hunk.CurrentLines.Count, hunk.OriginalLines);

    private static string Replace(string text, int start, int count, IReadOnlyList<string> with)
    {
        var lines = Lines(text);
        lines.RemoveRange(start, count);
        lines.InsertRange(start, with);
        return string.Concat(lines);
    }

    private static List<string> Lines(string text)
    {
        var lines = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\n') { lines.Add(text[start..(i + 1)]); start = i + 1; }
        if (start < text.Length) lines.Add(text[start..]);
        return lines;
    }

    /// <summary>Beyond this many edits the middle of a rewritten file is one hunk: the trace of
    /// the diff grows with the square of the edits.</summary>
    private const int MaxEdits = 4000;

    /// <summary>The pairs of equal lines of a shortest edit script, in order: the common head and
    /// tail, and between them Myers' greedy walk.</summary>
    private static List<(int, int)> Matches(List<string> a, List<string> b)
    {
        var head = 0;
        while (head < a.Count && head < b.Count && a[head] == b[head]) head++;
        var tail = 0;
        while (tail < a.Count - head && tail < b.Count - head && a[^(tail + 1)] == b[^(tail + 1)]) tail++;
        var pairs = Enumerable.Range(0, head).Select(i => (i, i)).ToList();
        pairs.AddRange(Middle(a.GetRange(head, a.Count - head - tail), b.GetRange(head, b.Count - head - tail))
            .Select(p => (p.Item1 + head, p.Item2 + head)));
        pairs.AddRange(Enumerable.Range(0, tail).Select(i => (a.Count - tail + i, b.Count - tail + i)));
        return pairs;
    }

    private static List<(int, int)> Middle(List<string> a, List<string> b)
    {
        int n = a.Count, m = b.Count, off = n + m + 1;
        var v = new int[2 * off + 1];
        // Before each round d, the diagonals -d-1 .. d+1 that the round reads.
        var trace = new List<int[]>();
        for (var d = 0; d <= Math.Min(n + m, MaxEdits); d++)
        {
            trace.Add(v[(off - d - 1)..(off + d + 2)]);
            for (var k = -d; k <= d; k += 2)
            {
                var x = k == -d || (k != d && v[off + k - 1] < v[off + k + 1]) ? v[off + k + 1] : v[off + k - 1] + 1;
                var y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[off + k] = x;
                if (x >= n && y >= m) return Backtrack(trace, n, m);
            }
        }
        return [];
    }

    private static List<(int, int)> Backtrack(List<int[]> trace, int x, int y)
    {
        var pairs = new List<(int, int)>();
        for (var d = trace.Count - 1; d >= 0; d--)
        {
            var v = trace[d];
            int At(int k) => v[k + d + 1];
            var k = x - y;
            var previous = k == -d || (k != d && At(k - 1) < At(k + 1)) ? k + 1 : k - 1;
            var px = At(previous);
            var py = px - previous;
            while (x > px && y > py) { x--; y--; pairs.Add((x, y)); }
            x = px;
            y = py;
        }
        pairs.Reverse();
        return pairs;
    }
}
