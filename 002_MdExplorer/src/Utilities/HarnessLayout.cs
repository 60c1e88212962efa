using YamlDotNet.RepresentationModel;

namespace MdExplorer.Utilities;

/// The agent engine a project works with (.development.yml harness.target); None = no engine chosen.
public enum HarnessTarget { None, Claude, Codex, Copilot, OpenCode }

/// Where an engine keeps its files in a project: its root folder and its skills folder ('/' separated).
public sealed record HarnessLayout(string Id, string RootFolder, string SkillsFolder)
{
    public static readonly IReadOnlyList<HarnessLayout> All =
    [
        new("claude", ".claude", ".claude/skills"),
        new("codex", ".codex", ".codex/skills"),
        new("copilot", ".github", ".github/skills"),
        new("opencode", ".opencode", ".opencode/skills"),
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

    /// The engine's folder of agents, of prompts (its commands), and its instructions file.
    public string AgentsFolder => Id == "opencode" ? ".opencode/agent" : RootFolder + "/agents";
    public string PromptsFolder => Id switch { "claude" => ".claude/commands", "opencode" => ".opencode/command", _ => RootFolder + "/prompts" };
    public string InstructionsFile => Id switch { "claude" => "CLAUDE.md", "copilot" => ".github/copilot-instructions.md", _ => "AGENTS.md" };
}

/// The project's engine as its .development.yml says.
public static class HarnessSettings
{
    public static string IdOf(HarnessTarget target) => target.ToString().ToLowerInvariant();

    /// Null when the file or the setting is missing or names no known engine.
    public static HarnessTarget? Read(string projectPath)
    {
        var file = Path.Combine(projectPath, ".development.yml");
        if (!File.Exists(file)) return null;
        var yaml = new YamlStream();
        using (var reader = new StreamReader(file)) yaml.Load(reader);
        if (yaml.Documents.Count == 0 || yaml.Documents[0].RootNode is not YamlMappingNode root
            || !root.Children.TryGetValue("harness", out var harness) || harness is not YamlMappingNode section
            || !section.Children.TryGetValue("target", out var value) || value is not YamlScalarNode scalar)
            return null;
        return Enum.TryParse<HarnessTarget>(scalar.Value, true, out var target) ? target : null;
    }
}
