using MdExplorer.Features.Services.AI.CopilotAcp;
using MdExplorer.Features.Services.AI.CopilotSdk;

namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

public sealed partial class CopilotEnvironmentCheck
{
    /// <summary>
    /// The CLI is started as a session would start it and asked for its version. It has no command
    /// that tells the sign-in without a turn, so ready means that it runs and says its version.
    /// </summary>
    public async Task<AgenticEnvironmentUsability> CheckUsableAsync(CancellationToken ct)
    {
        var (program, prefix) = CopilotProcessLauncher.ResolveStdioTarget();
        var result = await CliCommand.RunAsync(program, [.. prefix, "--no-auto-update", "--version"], ct).ConfigureAwait(false);
        var version = CopilotCliCompatibility.ParseVersion(result.Stdout + "\n" + result.Stderr);
        if (result.ExitCode == 0 && version != null)
            return AgenticEnvironmentUsability.Ok("Copilot CLI " + version + ".");

        return AgenticEnvironmentUsability.No("error",
            UiText.Say($"`copilot --version` non ha risposto (exit {result.ExitCode}): ", $"`copilot --version` did not answer (exit {result.ExitCode}): ")
            + ClaudeCodeEnvironmentCheck.FirstLine(string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr) + ".");
    }
}
