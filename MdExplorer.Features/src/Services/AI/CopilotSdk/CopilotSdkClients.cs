namespace MdExplorer.Features.Services.AI.CopilotSdk;

using global::Microsoft.Copilot;

/// <summary>
/// Builds a <see cref="CopilotClient"/> on the same CLI the ACP runner
/// (<see cref="MdExplorer.Features.Services.AI.CopilotAcp.CopilotProcessLauncher"/>)
/// resolves — the installed <c>@github/copilot-sdk</c> NuGet ships no CLI of its own,
/// it just spawns the stdio language-server mode of whatever Copilot binary it finds,
/// so both runners must point at the same one (or at the same --cli-url) to keep a
/// consistent login/config state.
/// </summary>
public static class CopilotSdkClients
{
    /// <summary>
    /// A client that spawns the same CLI/login/config state as the ACP Copilot runner
    /// (stdio transport, no published CLI URL needed). Caller disposes it, or owns it as
    /// the <see cref="MdExplorer.Features.Services.AI.CopilotSdk.CopilotSdkAgentProcess"/>'s.
    /// </summary>
    public static CopilotClient ForInstalledCli()
    {
        // Same resolution as the ACP runner, so both runners drive one binary and share its login
        // and config.
        var (file, args) = MdExplorer.Features.Services.AI.CopilotAcp.CopilotProcessLauncher.ResolveStdioTarget();
        return new CopilotClient(new CopilotClientOptions
        {
            Mode = CopilotClientMode.Standalone,
            Runtime = RuntimeConnection.ForSpawnedStdio(file, args),
            GitHub = new ClientGitHubOptions { UseLoggedInUser = true },
        });
    }
}
