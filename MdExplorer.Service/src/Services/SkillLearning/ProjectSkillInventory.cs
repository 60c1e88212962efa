using MdExplorer.Features.Services;
using MdExplorer.Utilities;

namespace MdExplorer.Services.SkillLearning;

/// A skill of the project: a folder of the engine's skills folder holding a SKILL.md; mde-* ones are
/// MdExplorer's own.
public sealed record ProjectSkill(string Name, bool IsMde);

/// The project's skills for its engine, or why they cannot be had (Unavailable).
public sealed class ProjectSkillList
{
    public string? Unavailable { get; init; }
    public string Harness { get; init; }
    public string SkillsFolder { get; init; }
    public IReadOnlyList<ProjectSkill> Skills { get; init; } = Array.Empty<ProjectSkill>();
}

/// Reads which skills a project has, in the skills folder of the engine its .development.yml names.
public static class ProjectSkillInventory
{
    public static ProjectSkillList For(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
            return new ProjectSkillList { Unavailable = UiText.Say($"Il progetto «{projectPath}» non c'è.", $"The project «{projectPath}» does not exist.") };
        var target = HarnessSettings.Read(projectPath).GetValueOrDefault();
        if (target == HarnessTarget.None)
            return new ProjectSkillList { Unavailable = UiText.Say(
                "Il progetto non ha un motore: le skill non hanno dove andare. Scegline uno nelle impostazioni.",
                "The project has no engine: the skills have nowhere to go. Choose one in the settings.") };

        var layout = HarnessLayout.For(target);
        var folder = Path.Combine(projectPath, layout.SkillsFolder.Replace('/', Path.DirectorySeparatorChar));
        var skills = Directory.Exists(folder)
            ? Directory.EnumerateDirectories(folder)
                .Where(d => File.Exists(Path.Combine(d, "SKILL.md")))
                .Select(d => Path.GetFileName(d))
                .Order(StringComparer.Ordinal)
                .Select(name => new ProjectSkill(name, name.StartsWith("mde-", StringComparison.Ordinal)))
                .ToList()
            : new List<ProjectSkill>();
        return new ProjectSkillList { Harness = layout.Id, SkillsFolder = layout.SkillsFolder, Skills = skills };
    }

    /// The list for the learning prompt, one skill a line.
    public static string ForPrompt(ProjectSkillList list)
        => list.Skills.Count == 0
            ? UiText.Say("(nessuna)", "(none)")
            : string.Join("\n", list.Skills.Select(s => $"- `{s.Name}`" + (s.IsMde ? UiText.Say(" (di MdExplorer: sola lettura)", " (MdExplorer's: read only)") : "")));
}
