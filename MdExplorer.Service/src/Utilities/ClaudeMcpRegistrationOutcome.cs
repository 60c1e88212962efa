namespace MdExplorer.Utilities;

/// <summary>
/// How registering MdExplorer's MCP server with Claude ended: the same cases the Codex registration
/// (<see cref="CodexMcp"/>) reports.
/// </summary>
public enum ClaudeMcpRegistrationOutcome
{
    Registered,
    AlreadyRegistered,
    CliNotFound,
    Failed
}
