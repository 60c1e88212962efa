namespace MdExplorer.Service;

/// <summary>
/// What the program knows of its projects and of the programs it starts for them.
/// </summary>
public static class ProjectsManager
{
    private static string McpExecutableName => OperatingSystem.IsWindows() ? "MdExplorer.Mcp.exe" : "MdExplorer.Mcp";

    /// <summary>
    /// The MCP server's executable: in the <c>mcp</c> folder of an installation, else in the build
    /// output of the MCP project beside the service's own (…/002_MdExplorer/bin/&lt;configuration&gt;/&lt;framework&gt;
    /// gives …/004_MdExplorerMcp/bin/&lt;configuration&gt;/&lt;framework&gt;). Null when neither holds it.
    /// </summary>
    public static string? ResolveMcpExecutable(string baseDirectory)
    {
        var installed = Path.Combine(baseDirectory, "mcp", McpExecutableName);
        if (File.Exists(installed))
            return installed;

        var framework = new DirectoryInfo(Path.TrimEndingDirectorySeparator(baseDirectory));
        var configuration = framework.Parent;
        var serviceProject = configuration?.Parent?.Parent;
        if (serviceProject?.Parent is null)
            return null;
        var built = Path.Combine(serviceProject.Parent.FullName, "004_MdExplorerMcp", "bin", configuration!.Name, framework.Name, McpExecutableName);
        return File.Exists(built) ? built : null;
    }
}
