namespace MdExplorer.Service.Models;

public partial class DevelopmentConfig
{
    /// <summary>The agent engine the project works with.</summary>
    public HarnessConfig? Harness { get; set; }
}

/// <summary>The project's engine by its id (claude, codex, copilot, opencode, none).</summary>
public class HarnessConfig
{
    public string? Target { get; set; }
}
