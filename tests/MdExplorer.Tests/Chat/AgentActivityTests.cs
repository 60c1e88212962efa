using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Chat;

/// The agent activity routes answer from the program's diary and board; nothing in the program
/// starts an agent turn yet, so they show none.
[Collection("service")]
public class AgentActivityTests(ServiceFixture service)
{
    [Fact]
    public async Task ShowsTheProjectsTurnsAndRefusesUnknownOnes()
    {
        var project = Uri.EscapeDataString((await service.NewProjectAsync()).Path);
        Assert.Empty((await service.Http.GetFromJsonAsync<JsonElement>($"/api/A2A/activity/recent?projectPath={project}&max=0")).EnumerateArray());
        var running = await service.Http.GetFromJsonAsync<JsonElement>($"/api/A2A/activity/running?projectPath={project}");
        Assert.Empty(running.GetProperty("running").EnumerateArray());

        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync("/api/A2A/activity/recent?projectPath=%20")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync($"/api/A2A/activity/diary/{Guid.NewGuid()}?after=3")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.PostAsync($"/api/A2A/activity/stop/{Guid.NewGuid()}", null)).StatusCode);
    }
}
