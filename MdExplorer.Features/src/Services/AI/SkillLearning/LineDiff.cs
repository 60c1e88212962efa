namespace MdExplorer.Features.Services.AI.SkillLearning;

/// <summary>Una riga del confronto. <see cref="Same"/> è di passaggio, le altre due si vedono.</summary>
public sealed class DiffLine
{
    public const string Same = "same";
    public const string Removed = "del";
    public const string Added = "add";

    public string Kind { get; init; }
    public string Text { get; init; }
}

/// <summary>
/// Il confronto riga per riga tra ciò che c'è e ciò che il dream ha proposto. Senza dipendenze:
/// una skill è centinaia di righe, non serve una libreria.
/// </summary>
public static class LineDiff
{
    public static IReadOnlyList<DiffLine> Compute(string before, string after)
    {
        var a = Split(before);
        var b = Split(after);

        // Tabella della lunghezza della sottosequenza comune, dal fondo.
        var common = new int[a.Length + 1, b.Length + 1];
        // common[i, j] is the length of the common subsequence of a from i and b from j. The extra
        // row and column stay 0. Two 500-line texts need 501 × 501 = 251,001 ints.
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                common[i, j] = a[i] == b[j]
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);

        var result = new List<DiffLine>();
        var x = 0;
        var y = 0;
        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y]) { result.Add(new DiffLine { Kind = DiffLine.Same, Text = a[x] }); x++; y++; }
            else if (common[x + 1, y] >= common[x, y + 1]) { result.Add(new DiffLine { Kind = DiffLine.Removed, Text = a[x] }); x++; }
            else { result.Add(new DiffLine { Kind = DiffLine.Added, Text = b[y] }); y++; }
        }
        while (x < a.Length) result.Add(new DiffLine { Kind = DiffLine.Removed, Text = a[x++] });
        while (y < b.Length) result.Add(new DiffLine { Kind = DiffLine.Added, Text = b[y++] });
        return result;
    }

    private static string[] Split(string text)
    {
        // Null or empty gives no lines, so a brand new skill shows as all added.
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // CRLF and LF texts compare equal. A lone \r stays in the line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // A final newline gives no extra empty line: "a\n" is one line.
        return lines.Length > 0 && lines[^1].Length == 0 ? lines[..^1] : lines;
    }
}
