namespace MdExplorer.Utilities;

/// The agent engine a project works with (.development.yml harness.target); None = no engine chosen.
public enum HarnessTarget { None, Claude, Codex, Copilot, OpenCode }

/// Where an engine keeps its skills in a project ('/' separated).
public sealed record HarnessLayout(string Id, string SkillsFolder)
{
    public static readonly IReadOnlyList<HarnessLayout> All =
    [
        new("claude", ".claude/skills"),
        new("codex", ".agents/skills"),
        new("copilot", ".github/skills"),
        new("opencode", ".opencode/skills"),
    ];

    public static HarnessLayout For(HarnessTarget target) => All.Single(l => l.Id == HarnessSettings.IdOf(target));

    /// The ids a project may name, "none" included.
    public static string AllowedIds => string.Join(", ", All.Select(l => l.Id).Append(HarnessSettings.IdOf(HarnessTarget.None)));

    /// The engine of an id (case ignored), or false when no engine has it.
    public static bool TryParseId(string id, out HarnessTarget target)
    {
        target = Enum.GetValues<HarnessTarget>().FirstOrDefault(t => string.Equals(HarnessSettings.IdOf(t), id, StringComparison.OrdinalIgnoreCase));
        return string.Equals(HarnessSettings.IdOf(target), id, StringComparison.OrdinalIgnoreCase);
    }

    /// The folder the skills folder sits in, the engine's own.
    public string RootFolder => SkillsFolder[..SkillsFolder.IndexOf('/')];

    /// The engine's folder of agents, of prompts (its commands), and its instructions file.
    public string AgentsFolder => Id switch { "claude" => ".claude/agents", "copilot" => ".github/agents", "opencode" => ".opencode/agent", _ => ".codex/agents" };
    public string PromptsFolder => Id switch { "claude" => ".claude/commands", "copilot" => ".github/prompts", "opencode" => ".opencode/command", _ => ".codex/prompts" };
    public string InstructionsFile => Id switch { "claude" => "CLAUDE.md", "copilot" => ".github/copilot-instructions.md", _ => "AGENTS.md" };
}

/// The project's engine as its .development.yml says.
public static class HarnessSettings
{
    public static string IdOf(HarnessTarget target) => target.ToString().ToLowerInvariant();

    /// Null when the file or the setting is missing or names no known engine.
    public static HarnessTarget? Read(string projectPath)
    {
        var file = DevelopmentConfigFile.PathIn(projectPath);
        if (!File.Exists(file)) return null;
        return Enum.TryParse<HarnessTarget>(DevelopmentConfigFile.Config(file).Harness?.Target, true, out var target) ? target : null;
    }
}
