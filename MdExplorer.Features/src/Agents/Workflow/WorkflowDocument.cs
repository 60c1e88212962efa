using System.Text.RegularExpressions;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// The project's workflow documents as <c>.development.yml</c> lists them: each a Markdown file in the project
/// whose front matter says <c>mde_type: workflow</c>, read with the responsibilities document
/// (<c>mde_type: ownership</c>) that names their roles.
/// </summary>
public static class WorkflowDocument
{
    private static readonly Regex FrontMatter = new(@"\A---\r?\n(?<yaml>.*?)\r?\n---\r?\n", RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>The texts of the workflows that can be read; <paramref name="problem"/> says why the first one that cannot be read cannot.</summary>
    public static IReadOnlyList<string> LoadAll(string projectPath, IEnumerable<string> documents, string? ownershipDoc, out string? problem)
    {
        problem = null;
        if (!string.IsNullOrWhiteSpace(ownershipDoc))
        {
            problem = Check(projectPath, ownershipDoc, "ownership", out _);
            if (problem != null) return [];
        }
        var workflows = new List<string>();
        foreach (var document in documents ?? [])
        {
            problem = Check(projectPath, document, "workflow", out var text);
            if (problem != null) return workflows;
            workflows.Add(text!);
        }
        return workflows;
    }

    private static string? Check(string projectPath, string relative, string kind, out string? text)
    {
        text = null;
        var root = Path.GetFullPath(projectPath) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full))
            return UiText.Say($"{relative} non c'è nel progetto.", $"{relative} is not in the project.");
        text = File.ReadAllText(full);
        var head = FrontMatter.Match(text);
        return head.Success && Regex.IsMatch(head.Groups["yaml"].Value, $@"(?m)^mde_type:\s*{kind}\s*$")
            ? null
            : UiText.Say($"{relative} non dice mde_type: {kind} nella sua intestazione.", $"{relative} does not say mde_type: {kind} in its front matter.");
    }
}
