using System.ComponentModel;
using ModelContextProtocol.Server;

namespace MdExplorer.Mcp;

/// <summary>
/// The tool every other tool's description points to first: the names of MdExplorer's projects,
/// which the tools take as their 'project' argument. On whatever groups the server starts with.
/// </summary>
[McpServerToolType]
public sealed class ProjectTools : McpToolsBase
{
    public ProjectTools(IHttpClientFactory httpClientFactory) : base(httpClientFactory) { }

    // The name as the other tools' descriptions write it (the SDK would make it get_projects).
    [McpServerTool(Name = "GetProjects")]
    [Description("The MdExplorer projects: one line each, its name (the 'project' argument of every other tool) and its folder.")]
    public async Task<string> GetProjects()
    {
        var client = _httpClientFactory.CreateClient("MdExplorer");
        try
        {
            var projects = await ProjectsAsync(client);
            var body = projects.Count == 0
                ? "No projects in MdExplorer yet."
                : string.Join("\n", projects.Select(p => $"{p.GetProperty("name").GetString()}: {p.GetProperty("path").GetString()}"));
            await LogToolCall("GetProjects", "", null, body);
            return body;
        }
        catch (HttpRequestException ex)
        {
            return "Error connecting to MdExplorer: " + ex.Message;
        }
    }
}
