/*
 * Extension helpers that send a code graph test's requests to the service's api/codegraph routes.
 * Each one fails the test with the response body as its message when the status is not the
 * expected one, and hands back the parsed JSON.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// The service's api/codegraph routes, as the code graph tests call them.
static class CodeGraphHttp
{
    public static async Task<JsonElement> CodeGraphPostAsync(this ServiceFixture service, string route, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await service.Http.PostAsJsonAsync("/api/codegraph/" + route, body);
        Assert.True(expected == response.StatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<JsonElement> CodeGraphGetAsync(this ServiceFixture service, string route, string projectPath)
    {
        // The project path goes in as one more query parameter. For example, "neighbors?id=x"
        // already holds '?', so it becomes "neighbors?id=x&projectPath=..."; a bare "seeds" gets
        // "?projectPath=...".
        var response = await service.Http.GetAsync($"/api/codegraph/{route}{(route.Contains('?') ? '&' : '?')}projectPath={Uri.EscapeDataString(projectPath)}");
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
