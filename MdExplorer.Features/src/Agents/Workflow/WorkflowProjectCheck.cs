using FeaturesText = MdExplorer.Features.Services.UiText;
namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// I legami che nessun documento racconta da solo: se il percorso di un'uscita esiste,
/// se il lavoro ha le sezioni che dichiara di intercettare, se le consegne e l'approvazione
/// nominano ruoli di responsabilita.md. Tre cose a seconda di dove stia — WorkflowLint
/// lavora sul documento, WorkflowBuild sul grafo, e nessuno dei due ha i file — quindi il
/// controllo sta qui, accanto a Layout e Structure: il pezzo che conosce la struttura
/// del progetto. Le cartelle e le letture stanno dietro delegati per lo stesso motivo di
/// LayoutLint: cosi' si collauda senza disco e senza dirottare una statica.
/// </summary>
public static class WorkflowProjectCheck
{
    /// <summary>
    /// Matches ATX headings: at most three leading spaces, one to six hashes, and an optional
    /// closing run of hashes dropped from the title, so "## Scope ##" yields "Scope".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Heading = new(
        @"^\s{0,3}#{1,6}\s+(.+?)\s*#*\s*$",
        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A null readFile result means the file is missing. A null roles collection means the project
    /// has no responsibilities document, so every role reference becomes an error. Every issue is
    /// an error.
    /// </summary>
    public static IList<WorkflowIssue> Check(WorkflowDescriptor? wf, Func<string, bool> folderExists,
        Func<string, string?> readFile, IReadOnlyCollection<string>? roles)
    {
        var issues = new List<WorkflowIssue>();
        // Without a descriptor there is nothing to check, and the result is an empty list, not an
        // error.
        if (wf is null) return issues;

        foreach (var role in wf.LaunchBy) CheckRole(role, "launch.by", roles, issues);

        for (var i = 0; i < wf.Steps.Count; i++)
        {
            var step = wf.Steps[i];
            var at = $"steps[{i}]";

            for (var o = 0; o < step.Outputs.Count; o++)
            {
                var path = step.Outputs[o].Path;
                // The folder is everything before the last slash, so "docs/out/report.md" checks
                // "docs/out". A path with no slash, or a null path, sits in the project root and
                // is not checked.
                var slash = path?.LastIndexOf('/') ?? -1;
                var folder = slash < 0 ? "" : path![..slash];
                // For person steps the issue points at the produces entry; for other steps it
                // points at their skill.
                if (folder.Length > 0 && !folderExists(folder))
                    issues.Add(Error(step.IsPerson ? $"{at}.produces[{o}]" : $"{at}.skill",
                        FeaturesText.Say($"la cartella '{folder}' dell'uscita '{step.Outputs[o].Id}' non esiste.", $"the folder '{folder}' of output '{step.Outputs[o].Id}' does not exist."),
                        FeaturesText.Say("creala nel progetto, con un README.md: non tutti i motori creano le cartelle da soli", "create it in the project, with a README.md: not every engine creates folders by itself")));
            }

            foreach (var read in step.Reads)
            {
                var text = readFile(read.Path);
                if (text is null)
                    issues.Add(Error($"{at}.skill",
                        FeaturesText.Say($"il lavoro '{step.Skill}' di '{step.Agent}' legge '{read.Path}', che non esiste.", $"job '{step.Skill}' of '{step.Agent}' reads '{read.Path}', which does not exist."),
                        FeaturesText.Say("correggi il percorso in reads della scheda, dalla radice del progetto", "fix the path in the card's reads, from the project root")));
                else if (read.Section is not null)
                {
                    var headings = Heading.Matches(text).Select(m => m.Groups[1].Value.Trim()).ToList();
                    // Both sides are trimmed and case is ignored, so a section " scope" matches
                    // "## Scope".
                    if (!headings.Any(t => string.Equals(t, read.Section.Trim(), StringComparison.OrdinalIgnoreCase)))
                        issues.Add(Error($"{at}.skill",
                            FeaturesText.Say($"'{read.Path}' non ha il capitolo '{read.Section}' che il lavoro '{step.Skill}' di '{step.Agent}' legge.", $"'{read.Path}' has no chapter '{read.Section}' that job '{step.Skill}' of '{step.Agent}' reads."),
                            headings.Count == 0 ? FeaturesText.Say("il documento non ha titoli", "the document has no headings") : FeaturesText.Say("capitoli del documento: ", "chapters of the document: ") + string.Join(", ", headings)));
                }
            }

            if (step.Person is not null) CheckRole(step.Person, $"{at}.person", roles, issues);
            if (step.ApprovalBy is not null) CheckRole(step.ApprovalBy, $"{at}.approval.by", roles, issues);
        }
        return issues;
    }

    private static void CheckRole(string role, string path, IReadOnlyCollection<string>? roles, List<WorkflowIssue> issues)
    {
        if (roles is null)
        {
            issues.Add(Error(path, FeaturesText.Say("il ruolo '" + role + "' dovrebbe stare in responsabilita.md, che il progetto non ha.", "the role '" + role + "' should be in responsabilita.md, which the project does not have."), FeaturesText.Say("crea il documento delle responsabilità (mde_type: ownership) con la colonna Ruolo", "create the responsibilities document (mde_type: ownership) with the Ruolo column")));
            return;
        }
        // The role is trimmed and case is ignored. The roles offered as the fix are deduplicated
        // the same way.
        if (!roles.Contains(role.Trim(), StringComparer.OrdinalIgnoreCase))
            issues.Add(Error(path, FeaturesText.Say("'" + role + "' non è un ruolo di responsabilita.md.", "'" + role + "' is not a role in responsabilita.md."),
                roles.Count == 0 ? FeaturesText.Say("responsabilita.md non ha ruoli", "responsabilita.md has no roles") : FeaturesText.Say("ruoli: ", "roles: ") + string.Join(", ", roles.Distinct(StringComparer.OrdinalIgnoreCase))));
    }

    private static WorkflowIssue Error(string path, string message, string? fix = null) =>
        new() { Severity = WorkflowSeverity.Error, Path = path, Message = message, Fix = fix };
}
