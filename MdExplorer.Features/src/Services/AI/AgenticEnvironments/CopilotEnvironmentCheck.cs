using MdExplorer.Features.Services.AI.CopilotAcp;

namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>
/// GitHub Copilot: pronto se il binario c'è e, lanciatolo, lo stato di accesso dice che si è
/// entrati.
/// </summary>
public sealed partial class CopilotEnvironmentCheck : IAgenticEnvironmentCheck
{
    public string Id => "copilot";

    public string ResolvePath()
    {
        if (!CopilotProcessLauncher.IsResolvable()) return null;
        var (streamingPath, streamingArgs) = CopilotProcessLauncher.ResolveStdioTarget();
        // When the launch target has arguments, the last one is reported as the path; otherwise it
        // is the launched program itself.
        return streamingArgs is { Count: > 0 } ? streamingArgs[^1] : streamingPath;
    }
}
