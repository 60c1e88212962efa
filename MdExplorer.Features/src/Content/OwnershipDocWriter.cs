namespace MdExplorer.Features.Content;

/// <summary>
/// The project's responsibilities document (front matter <c>mde_type: ownership</c>): a table with a row per
/// role, its description, the name and email of whoever answers for it, and the agents that work in it.
/// An open role has no name yet.
/// </summary>
public static class OwnershipDocWriter
{
    /// <summary>
    /// The document with a row for each role it does not have yet (roles compare ignoring case); a new
    /// document when <paramref name="existing"/> is null. <paramref name="added"/> names the roles written.
    /// </summary>
    public static string AddOpenRoles(string? existing, IEnumerable<(string Role, string? Description, IReadOnlyList<string> Agents)> roles,
        out List<string> added, string language)
    {
        var it = language == "it";
        var lines = (existing ?? $"""
            ---
            mde_type: ownership
            ---

            # {(it ? "Responsabilità" : "Responsibilities")}

            {(it ? "Chi risponde di un ruolo scrive qui il suo nome e la sua email." : "Whoever answers for a role writes their name and email here.")}

            """).Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        var table = lines.FindIndex(l => l.TrimStart().StartsWith('|'));
        if (table < 0)
        {
            lines.AddRange(["", it ? "| Ruolo | Descrizione | Nome | Email | Agenti |" : "| Role | Description | Name | Email | Agents |", "|---|---|---|---|---|"]);
            table = lines.Count - 2;
        }
        var end = table;
        while (end + 1 < lines.Count && lines[end + 1].TrimStart().StartsWith('|')) end++;
        // Below the header and its separator, the first cell of each row is the role.
        var present = lines.Skip(table + 2).Take(end - table - 1)
            .Select(l => l.Trim().Trim('|').Split('|')[0].Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        added = new List<string>();
        foreach (var (role, description, agents) in roles)
        {
            if (string.IsNullOrWhiteSpace(role) || !present.Add(role.Trim())) continue;
            lines.Insert(++end, $"| {Cell(role)} | {Cell(description)} | | | {Cell(string.Join(", ", agents ?? []))} |");
            added.Add(role.Trim());
        }
        return string.Join("\n", lines) + "\n";
    }

    private static string Cell(string? text) => (text ?? "").Trim().Replace("|", "\\|").Replace("\n", " ");
}
