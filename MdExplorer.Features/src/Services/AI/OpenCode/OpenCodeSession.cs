namespace MdExplorer.Features.Services.AI.OpenCode;

/// <summary>
/// The OpenCode engine: of its session only the rules the others share are here.
/// </summary>
public sealed class OpenCodeSession
{
    /// <summary>OpenCode's permissions for the tools that reach the web.</summary>
    public static IEnumerable<string> WebPermissions { get; } = ["webfetch", "websearch"];
}
