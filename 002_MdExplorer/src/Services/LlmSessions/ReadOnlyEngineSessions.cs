using MdExplorer.Utilities;

namespace MdExplorer.Services.LlmSessions;

/// The engines that answer MarkAgent's one-shot, read-only questions.
public static class ReadOnlyEngineSessions
{
    /// The engine's name as the user reads it.
    public static string Label(MarkAgentEngine engine) => engine switch
    {
        MarkAgentEngine.Claude => "Claude Code",
        MarkAgentEngine.Codex => "Codex",
        MarkAgentEngine.Copilot => "GitHub Copilot",
        _ => "OpenCode",
    };
}
