namespace MdExplorer.Utilities;

/// The engine MarkAgent works through for a project: the engine its .development.yml chooses (harness.target).
public enum MarkAgentEngine { Claude, Codex, Copilot, OpenCode }

public static class MarkAgentEngines
{
    /// The engine's id, as .development.yml and the API write it.
    public static string IdOf(MarkAgentEngine engine) => engine.ToString().ToLowerInvariant();

    /// The model the descriptions use when the project chooses none: null, the engine's own default model.
    public static string? CodeDescriptionDefaultModelOf(MarkAgentEngine engine) => null;

    /// The project's engine; null when .development.yml chooses none.
    public static MarkAgentEngine? Of(string projectPath) =>
        HarnessSettings.Read(projectPath) is { } target && Enum.TryParse<MarkAgentEngine>(target.ToString(), out var engine) ? engine : null;
}
