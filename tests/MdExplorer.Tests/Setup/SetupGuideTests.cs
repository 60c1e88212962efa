/*
 * Drives /api/SetupGuide on the shared service and reads the StartupNotices of an InProcessService
 * host. Get appends an action name to the route and parses the JSON answer; Codex picks the codex
 * entry out of the harness environments of a status answer. The tests cover the shown flag, tool
 * status compared with what ExecutableProbe finds on this process's PATH, a winget install job
 * polled until it leaves the running state, and the Java notice the in-process host publishes
 * after start.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Features.Utilities;
using MdExplorer.Services.Java;
using MdExplorer.Tests.Service;
using Microsoft.Extensions.DependencyInjection;

namespace MdExplorer.Tests.Setup;

/// The setup guide (shown once, status of the tools, winget installs) and the Java check at start.
[Collection("service")]
public class SetupGuideTests(ServiceFixture service, InProcessService inProcess) : IClassFixture<InProcessService>
{
    [Fact]
    public async Task OpensOnlyUntilMarkedShown()
    {
        // The flag must read false before the first MarkShown. Posting MarkShown twice shows that
        // a repeat call still succeeds and leaves the flag true.
        Assert.False((await Get("Shown")).GetProperty("shown").GetBoolean());
        (await service.Http.PostAsync("/api/SetupGuide/MarkShown", null)).EnsureSuccessStatusCode();
        (await service.Http.PostAsync("/api/SetupGuide/MarkShown", null)).EnsureSuccessStatusCode();
        Assert.True((await Get("Shown")).GetProperty("shown").GetBoolean());
    }

    [Fact]
    public async Task ReportsTheToolsFoundHere()
    {
        var status = await Get("Status");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The expected usability mirrors whether ExecutableProbe finds the tool on this process's
        // PATH, so the check holds on machines with or without git and pandoc.
        Assert.Equal(ExecutableProbe.FindOnPath(path, "git") != null, status.GetProperty("git").GetProperty("usable").GetBoolean());
        Assert.Equal(ExecutableProbe.FindOnPath(path, "pandoc") != null, status.GetProperty("pandoc").GetProperty("usable").GetBoolean());
        var java = status.GetProperty("java");
        Assert.Equal(21, java.GetProperty("minimum").GetInt32());
        // Either branch is accepted. A Java that is found must be major version 21 or later with
        // an existing file; otherwise the outcome must be NoSuitableJava.
        if (java.GetProperty("ok").GetBoolean())
            Assert.True(java.GetProperty("major").GetInt32() >= 21 && File.Exists(java.GetProperty("path").GetString()));
        else
            Assert.Equal("NoSuitableJava", java.GetProperty("outcome").GetString());

        var codex = Codex(status);
        Assert.True(codex.GetProperty("installed").GetBoolean());
        Assert.Equal("not-logged-in", codex.GetProperty("reason").GetString());

        // An auth.json with a chatgpt auth mode in the data home's .codex folder turns the
        // not-logged-in codex entry usable, and codex must then appear in the harness's usable
        // list.
        File.WriteAllText(Path.Combine(service.DataHome, ".codex", "auth.json"), """{"auth_mode":"chatgpt"}""");
        status = await Get("Status");
        Assert.True(Codex(status).GetProperty("usable").GetBoolean());
        Assert.Contains("codex", status.GetProperty("harness").GetProperty("usable").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task InstallsThroughWingetUntilItEnds()
    {
        var started = await service.Http.PostAsJsonAsync("/api/SetupGuide/Install", new { tool = "pandoc" });
        started.EnsureSuccessStatusCode();
        var job = await started.Content.ReadFromJsonAsync<JsonElement>();
        // Polls at most 100 times, 200 ms apart (about 20 seconds), and stops once the state is no
        // longer running. The job must then be done, with an output line equal to the success
        // text.
        for (var i = 0; i < 100 && job.GetProperty("state").GetString() == "running"; i++)
        {
            await Task.Delay(200);
            job = await Get("InstallStatus?tool=pandoc");
        }
        Assert.Equal("done", job.GetProperty("state").GetString());
        Assert.Contains("Successfully installed", job.GetProperty("output").EnumerateArray().Select(l => l.GetString()));

        // An unknown tool name is refused with 422 at install time, and asking for its install
        // status yields 404.
        var unknown = await service.Http.PostAsJsonAsync("/api/SetupGuide/Install", new { tool = "photoshop" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, unknown.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/api/SetupGuide/InstallStatus?tool=photoshop")).StatusCode);
    }

    [Fact]
    public async Task TheJavaCheckAtStartPublishesItsNotice()
    {
        var notices = inProcess.Factory.Services.GetRequiredService<StartupNotices>();
        // Waits up to 150 × 200 ms, about 30 seconds, for the check to publish. Exactly one notice
        // is then expected, of either Java kind, with its min parameter equal to 21.
        for (var i = 0; i < 150 && notices.All().Count == 0; i++) await Task.Delay(200);
        var notice = Assert.Single(notices.All());
        Assert.Contains(notice.Kind, new[] { "java-replaced", "java-missing" });
        Assert.Equal("21", notice.Params["min"]);
    }

    static JsonElement Codex(JsonElement status) =>
        status.GetProperty("harness").GetProperty("environments").EnumerateArray().Single(e => e.GetProperty("id").GetString() == "codex");

    Task<JsonElement> Get(string action) => service.Http.GetFromJsonAsync<JsonElement>("/api/SetupGuide/" + action);
}
