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
