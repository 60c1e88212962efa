using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.Codex;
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

    /// The engine's name with the model chosen for it; the name alone with the engine's default model.
    public static string Label(MarkAgentEngine engine, string? model)
        => string.IsNullOrWhiteSpace(model) ? Label(engine) : $"{Label(engine)} ({model.Trim()})";

    /// Why the engine cannot answer a one-shot question here; null when it can. One-shot questions run on
    /// Codex (<see cref="OneShotReadOnlySession"/>), which must be on the service's PATH.
    public static string? WhyNot(MarkAgentEngine engine)
    {
        if (engine != MarkAgentEngine.Codex)
            return UiText.Say(
                $"{Label(engine)} non risponde alle domande singole di MdExplorer: scegli codex nel .development.yml (harness: target).",
                $"{Label(engine)} does not answer MdExplorer's one-shot questions: choose codex in .development.yml (harness: target).");
        return CodexProcessLauncher.IsResolvable() ? null : CodexProcessLauncher.NotInstalled().Message;
    }
}
