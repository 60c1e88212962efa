/*
 * Checks the Codex endpoints in two settings. The first is the shared service, whose PATH the
 * StandIns module initializer prefixes with the codex build folder under stubs; it reports the
 * codex path and version, a configured flag, the model list filtered from models.json, and the MCP
 * server entry written to config.toml in the data home. The second is an InProcessService host
 * using this process's PATH, which reports not configured and 404 for the version.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Setup;

/// Codex status and models, and the MCP server in Codex's configuration after start.
[Collection("service")]
public class CodexTests(ServiceFixture service, InProcessService inProcess) : IClassFixture<InProcessService>
{
    [Fact]
    public async Task ReportsTheCodexStandInAndItsModels()
    {
        var version = await service.Http.GetFromJsonAsync<JsonElement>("/api/Codex/version");
        Assert.Equal(StandIns.Codex, version.GetProperty("path").GetString());
        // Runs the same executable directly, so the version the API reports is compared with what
        // the program itself prints, trimmed of its trailing newline.
        using (var run = Process.Start(new ProcessStartInfo(StandIns.Codex, "--version") { RedirectStandardOutput = true })!)
            Assert.Equal(run.StandardOutput.ReadToEnd().Trim(), version.GetProperty("version").GetString());
        var configured = await service.Http.GetFromJsonAsync<JsonElement>("/api/Codex/configured");
        Assert.True(configured.GetProperty("configured").GetBoolean());

        var response = await service.Http.PostAsync("/api/Codex/refresh-models", null);
        var models = await response.Content.ReadFromJsonAsync<JsonElement>();
        var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(StandIns.CodexFolder, "models.json")))!.AsArray();
        // Entries carrying a "hidden" key are dropped, and the order must match. The default is
        // the single entry with an "isDefault" key, so a catalogue with zero or two such entries
        // makes Single throw.
        var visible = catalogue.Where(m => m!["hidden"] is null).Select(m => (string)m!["id"]!).ToList();
        Assert.Equal(visible, models.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("id").GetString()).ToList());
        Assert.Equal((string)catalogue.Single(m => m!["isDefault"] is not null)!["id"]!, models.GetProperty("defaultModel").GetString());
    }

    [Fact]
    public void RegistersTheMcpServerInCodexConfigurationAtStart()
    {
        // The expected command is the MdExplorer.Mcp file in the service's own build output for
        // the current configuration, quoted as a TOML string.
        var mcp = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp");
        var config = File.ReadAllText(Path.Combine(service.DataHome, ".codex", "config.toml"));
        Assert.Contains("[mcp_servers.mdexplorer]", config);
        Assert.Contains($"command = \"{mcp}\"", config);
    }

    [Fact]
    public async Task IsNotConfiguredWithoutCodexOnThePath()
    {
        var configured = await inProcess.Factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/Codex/configured");
        Assert.False(configured.GetProperty("configured").GetBoolean());
        Assert.Equal(404, (int)(await inProcess.Factory.CreateClient().GetAsync("/api/Codex/version")).StatusCode);
    }
}
