/*
 * Starts the built MCP executable as a child process over stdio with the SDK client, pointing it
 * at the running test service through MDEXPLORER_PORT, and checks the tools it lists and the text
 * it answers. The test first registers a project and links a temporary code folder under the alias
 * src, so the remote tools have a file to list and read.
 */
using System.Net.Http.Json;
using MdExplorer.Tests.Service;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Tests.Mcp;

/// The built MCP server, started over stdio by the SDK's client, lists its tools and answers from the service.
[Collection("service")]
public class McpServerTests(ServiceFixture service)
{
    /// <summary>
    /// The MCP executable in the service's build output, under the same build configuration as the
    /// test assembly.
    /// </summary>
    static string Executable => Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp");

    /// <summary>
    /// Asserts that a tool result holds exactly one content block and that it is text, then returns
    /// that text.
    /// </summary>
    static string Text(CallToolResult result) => Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;

    [Fact]
    public async Task ListsItsToolsAndAnswersFromTheService()
    {
        var project = await service.NewProjectAsync();
        var name = Path.GetFileName(project.Path);
        var code = Directory.CreateTempSubdirectory("mde-code").FullName;
        File.WriteAllText(Path.Combine(code, "a.txt"), "hello\nworld\n");
        (await service.Http.PostAsJsonAsync("/api/coderoots/link", new { projectPath = project.Path, alias = "src", localPath = code })).EnsureSuccessStatusCode();
        // Only the remote group is requested, so GetProjects and the remote_ tools are listed
        // while code_describe is not.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Executable,
            Arguments = ["--groups", "remote"],
            EnvironmentVariables = new Dictionary<string, string?> { ["MDEXPLORER_PORT"] = new Uri(service.BaseUrl).Port.ToString() },
        }));

        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("GetProjects", tools);
        Assert.Contains("remote_read", tools);
        Assert.DoesNotContain("code_describe", tools);

        Assert.Contains(name + ": " + project.Path, Text(await client.CallToolAsync("GetProjects")));
        Assert.Contains("@src/a.txt", Text(await client.CallToolAsync("remote_list", new Dictionary<string, object?> { ["project"] = name, ["path"] = "@src" })));
        // remote_read answers with a header that gives the line count, then each line prefixed by
        // its number, right-aligned in a fixed width, and "| ".
        Assert.Equal("@src/a.txt (2 lines)\n    1| hello\n    2| world\n",
            Text(await client.CallToolAsync("remote_read", new Dictionary<string, object?> { ["project"] = name, ["path"] = "@src/a.txt" })));
        // An unknown project name comes back as a text answer rather than a failure of the call.
        Assert.Equal("Project 'no-such-project' not found. Use GetProjects to list the available names.",
            Text(await client.CallToolAsync("remote_list", new Dictionary<string, object?> { ["project"] = "no-such-project", ["path"] = "@src" })));
    }
}
