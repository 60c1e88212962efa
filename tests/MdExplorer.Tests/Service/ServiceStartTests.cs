/*
 * Checks the shared service of the "service" collection and a separately hosted in-process
 * instance. It checks that start-up leaves UserSettings.db under the fixture's data home and a
 * SignalR hub that accepts connections, and that projects added through the fixture are listed by
 * GET /api/MdProjects while a blank path is refused. It also checks that the ResourceMonitor of a
 * WebApplicationFactory host records samples.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Services.Diagnostics;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace MdExplorer.Tests.Service;

/// The service starts, creates its DB and accepts SignalR; projects.
[Collection("service")]
public class ServiceStartTests(ServiceFixture service)
{
    [Fact]
    public async Task StartsWithItsDatabaseAndHub()
    {
        Assert.True(File.Exists(Path.Combine(service.DataHome, "MdExplorer", "UserSettings.db")));
        // The hub route must match the one the service maps; StartAsync throws if negotiation
        // fails.
        await using var hub = new HubConnectionBuilder().WithUrl(service.BaseUrl + "/monitormdhub").Build();
        await hub.StartAsync();
        Assert.Equal(HubConnectionState.Connected, hub.State);
    }

    [Fact]
    public async Task RegistersAndListsProjects()
    {
        var plain = await service.NewProjectAsync(fill: p => File.WriteAllText(Path.Combine(p, "a.md"), "# a"));
        var withGit = await service.NewProjectAsync(git: true, fill: p => File.WriteAllText(Path.Combine(p, "b.md"), "# b"));

        Assert.False(Directory.Exists(Path.Combine(plain.Path, ".git")));
        // History is read on branch main, so the fixture's git option must have left at least one
        // commit there; Describe puts git's output into the failure message.
        var log = await new MdExplorer.Services.Git.NativeGitRunner().RunAsync(withGit.Path, ["log", "--format=%s", "main"]);
        Assert.True(log.Ok, log.Describe());

        var list = await service.Http.GetFromJsonAsync<JsonElement>("/api/MdProjects");
        var ids = list.EnumerateArray().Select(p => p.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(plain.Id, ids);
        Assert.Contains(withGit.Id, ids);

        // A path of only spaces must be refused with 400 rather than registered.
        var blank = await service.Http.PostAsJsonAsync("/api/MdProjects", new { path = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }

    [Fact]
    public void ResourceMonitorKeepsSamples()
    {
        // The variable is set for the whole test process before the factory builds its host; port
        // 0 in Urls lets the OS choose a free port.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("mde-home").FullName);
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.UseSetting("Urls", "http://127.0.0.1:0"));
        var monitor = factory.Services.GetRequiredService<ResourceMonitor>();
        monitor.Sample();
        // The first Sample result is ignored; only the second, 50 ms later, must be non-null, and
        // the snapshot's "campioni" array must then hold at least one entry.
        Thread.Sleep(50);
        Assert.NotNull(monitor.Sample());
        using var snapshot = JsonDocument.Parse(monitor.SnapshotJson());
        Assert.NotEmpty(snapshot.RootElement.GetProperty("campioni").EnumerateArray());
    }
}
