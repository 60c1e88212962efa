namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>
/// Result of a one-shot CLI command invocation captured via stdout/stderr.
/// </summary>
public sealed class CliCommandResult
{
    public int ExitCode { get; set; }
    /// <summary>
    /// Both streams are kept as separate strings rather than merged.
    /// </summary>
    public string Stdout { get; set; }
    public string Stderr { get; set; }
}
