// The MCP server over stdio: MdExplorer's tools for an agent (Codex...), each calling the web service on
// http://localhost:$MDEXPLORER_PORT. `--groups code,remote,redmine` picks the tool classes (all when absent);
// GetProjects is always on. Stdout is the JSON-RPC channel: every log goes to stderr.
using MdExplorer.Mcp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

builder.Services.AddHttpClient("MdExplorer", c =>
{
    c.BaseAddress = new Uri("http://localhost:" + Environment.GetEnvironmentVariable("MDEXPLORER_PORT"));
    // CodeTools tells the agent that MdExplorer "did not answer within 30 seconds".
    c.Timeout = TimeSpan.FromSeconds(30);
    // CodeQueryBudget: a call of an agent gets the agent's time budget in the code graph.
    c.DefaultRequestHeaders.Add("X-MdExplorer-Caller", "mcp");
});

// "--groups code,remote" (the command line is part of the configuration).
var groups = builder.Configuration["groups"]?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
bool On(string group) => groups == null || groups.Contains(group, StringComparer.OrdinalIgnoreCase);

var mcp = builder.Services.AddMcpServer().WithStdioServerTransport().WithTools<ProjectTools>();
if (On("code")) mcp.WithTools<CodeTools>();
if (On("remote")) mcp.WithTools<RemoteTools>();
if (On("redmine")) mcp.WithTools<RedmineTools>();

await builder.Build().RunAsync();
