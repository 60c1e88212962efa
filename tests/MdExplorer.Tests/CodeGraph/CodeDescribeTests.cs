/*
 * Runs code descriptions through the service's codegraph routes and its hub. Folders are first
 * given a language and analysed. They are then described in several ways: a whole folder with
 * progress on the hub, one symbol or one file, by hand, through the MCP server, stopped and
 * resumed, and with a chosen model. Most tests share one analysed project, built once behind a
 * semaphore. The test that counts what is left to describe builds its own, since the shared
 * project's descriptions change as the other tests run. Every call goes through Post or Get, which
 * assert the status and show the body when it differs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;
using Microsoft.AspNetCore.SignalR.Client;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Tests.CodeGraph;

/// A project whose engine is codex (the stand-in first on the service's PATH) has its analysed C# folders
/// described through the running service and the Fuseki stand-in.
[Collection("service")]
public class CodeDescribeTests(ServiceFixture service, FusekiFixture _)
{
    /// <summary>
    /// Guards the shared project so that concurrent callers build it just once; _project stays null
    /// until a build has finished.
    /// </summary>
    static readonly SemaphoreSlim Once = new(1, 1);
    static string? _project;

    /// A project on codex with app/ (two files) and many/ (eight), both analysed once.
    async Task<string> ProjectAsync()
    {
        await Once.WaitAsync();
        try
        {
            // ??= runs AnalysedProjectAsync on the first call only; later calls get the same path
            // back.
            return _project ??= await AnalysedProjectAsync();
        }
        finally
        {
            // Released in finally so a failed build does not leave later callers waiting; they try
            // the build again, because _project is still null.
            Once.Release();
        }
    }

    /// A new project like the shared one, for a test that counts what is still to describe.
    async Task<string> AnalysedProjectAsync()
    {
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            // codex in .development.yml is the engine the description runs answer with, shown
            // later as Codex.
            File.WriteAllText(Path.Combine(p, ".development.yml"), "harness:\n  target: codex\n");
            Directory.CreateDirectory(Path.Combine(p, "app"));
            File.WriteAllText(Path.Combine(p, "app", "Calc.cs"),
                "namespace Demo;\npublic class Calculator\n{\n    public int Add(int a, int b) => a + b;\n    public int Twice(int a) => Add(a, a);\n}\n");
            File.WriteAllText(Path.Combine(p, "app", "Program.cs"),
                "namespace Demo;\npublic static class Program\n{\n    public static void Main() => System.Console.WriteLine(new Calculator().Twice(2));\n}\n");
            Directory.CreateDirectory(Path.Combine(p, "many"));
            // many/ holds eight files, Part0 to Part7, each with one Get method; the
            // stop-and-resume test works on this folder.
            for (var i = 0; i < 8; i++)
                File.WriteAllText(Path.Combine(p, "many", $"Part{i}.cs"), $"namespace Many;\npublic class Part{i}\n{{\n    public int Get(int x) => x + {i};\n}}\n");
        });
        foreach (var folder in new[] { "app", "many" })
        {
            // Each folder has its languages set first and is analysed after that, one folder after
            // the other.
            await Post("languages", new { projectPath = path, folderPath = Path.Combine(path, folder), languages = new[] { "csharp" } });
            await Post("analyze", new { projectPath = path, folderPath = Path.Combine(path, folder) });
        }
        return path;
    }

    async Task<JsonElement> Post(string route, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await service.Http.PostAsJsonAsync("/api/codegraph/" + route, body);
        // The body is the assertion message, so a wrong status shows the service's own error.
        Assert.True(expected == response.StatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    async Task<JsonElement> Get(string route, string projectPath, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // Joins projectPath with & when the route already has a query and with ? otherwise. For
        // example, describe/preview?folderPath=x becomes
        // describe/preview?folderPath=x&projectPath=...
        var response = await service.Http.GetAsync($"/api/codegraph/{route}{(route.Contains('?') ? '&' : '?')}projectPath={Uri.EscapeDataString(projectPath)}");
        Assert.True(expected == response.StatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Resolves the qualified name and keeps the one exact match; Single throws if there is none or
    /// more than one.
    /// </summary>
    async Task<string> IdAsync(string path, string qualifiedName) =>
        (await Get("symbols/resolve?q=" + Uri.EscapeDataString(qualifiedName), path)).EnumerateArray()
            .Single(s => s.GetProperty("qualifiedName").GetString() == qualifiedName).GetProperty("id").GetString()!;

    /// A window of the client: the hub connection and the codeDocProgress messages it has been sent.
    sealed class Window : IAsyncDisposable
    {
        public readonly HubConnection Hub;
        readonly List<JsonElement> _messages = [];

        Window(HubConnection hub)
        {
            Hub = hub;
            // Every codeDocProgress message is kept in arrival order under a lock, because the
            // handler can run while PhaseAsync is scanning the list.
            hub.On<JsonElement>("codeDocProgress", m => { lock (_messages) _messages.Add(m); });
        }

        public static async Task<Window> OpenAsync(ServiceFixture service)
        {
            var window = new Window(new HubConnectionBuilder().WithUrl(service.BaseUrl + "/monitormdhub").Build());
            await window.Hub.StartAsync();
            return window;
        }

        /// The first message (after <paramref name="from"/>) whose phase is one of <paramref name="phases"/>.
        public async Task<(JsonElement Message, int At)> PhaseAsync(int from, params string[] phases)
        {
            // Polls 1200 times at 100 ms, about two minutes, rescanning from index from each time.
            // The index is returned too, so a later wait can start after it.
            for (var waited = 0; waited < 1200; waited++)
            {
                lock (_messages)
                    for (var i = from; i < _messages.Count; i++)
                        if (_messages[i].TryGetProperty("phase", out var p) && phases.Contains(p.GetString()))
                            return (_messages[i], i);
                await Task.Delay(100);
            }
            // On timeout, every message received goes into the exception, showing which phases did
            // arrive.
            lock (_messages) throw new TimeoutException(string.Join("\n", _messages));
        }

        public ValueTask DisposeAsync() => Hub.DisposeAsync();
    }

    [Fact]
    public async Task DescribesAFolderWithTheEngineAndShowsTheSummaries()
    {
        // Uses a fresh project rather than the shared one, so the preview counts are not lowered
        // by descriptions that other tests have made.
        var path = await AnalysedProjectAsync();
        var app = Path.Combine(path, "app");

        var preview = await Get("describe/preview?folderPath=" + Uri.EscapeDataString(app), path);
        Assert.True(preview.GetProperty("questions").GetInt32() >= 2);
        Assert.True(preview.GetProperty("missing").GetInt32() >= 4);

        await using var window = await Window.OpenAsync(service);
        // connectionId ties the run's progress messages to this window's hub connection.
        var started = await Post("describe", new { projectPath = path, folderPath = app, connectionId = window.Hub.ConnectionId });
        Assert.Equal("app", started.GetProperty("folder").GetString());
        // Waits for whichever end phase comes first and then asserts it was done, so an error or a
        // cancel fails here instead of timing out.
        var (done, _) = await window.PhaseAsync(0, "done", "error", "cancelled");
        Assert.Equal("done", done.GetProperty("phase").GetString());
        Assert.Equal(0, done.GetProperty("failed").GetInt32());

        // The stand-in's answers are built from the prompt: the symbol and what it calls.
        var twice = await Get("symbols/" + await IdAsync(path, "Demo.Calculator.Twice(int)"), path);
        Assert.Equal("The method Demo.Calculator.Twice(int), which calls Demo.Calculator.Add(int, int).", twice.GetProperty("summary").GetString());
        // Descriptions are written to a .doc.ttl file under .mde-code that follows the source
        // file's path.
        Assert.True(File.Exists(Path.Combine(path, ".mde-code", "app", "Calc.cs.doc.ttl")));
        Assert.StartsWith("app/Calc.cs: ", (await Get("outline?path=app/Calc.cs", path)).GetProperty("summary").GetString());
        var again = await Get("describe/preview?folderPath=" + Uri.EscapeDataString(app), path);
        // After the run nothing is left: no missing descriptions and no questions.
        Assert.Equal((0, 0), (again.GetProperty("missing").GetInt32(), again.GetProperty("questions").GetInt32()));
        var run = (await Get("background", path)).GetProperty("descriptions").EnumerateArray();
        // A finished run is no longer listed among the background description runs.
        Assert.DoesNotContain(run, r => r.GetProperty("run").GetProperty("programFolder").GetString() == "app");
    }

    [Fact]
    public async Task DescribesOneSymbolAndOneFile()
    {
        var path = await ProjectAsync();
        var main = await IdAsync(path, "Demo.Program.Main()");

        // The answer gives the engine's display name, Codex, while the project setting says codex.
        var symbol = await Post("describe-symbol", new { projectPath = path, symbolId = main });
        Assert.Equal((true, "Codex"), (symbol.GetProperty("described").GetBoolean(), symbol.GetProperty("engine").GetString()));
        Assert.StartsWith("The method Demo.Program.Main()", (await Get("symbols/" + main, path)).GetProperty("summary").GetString());
        var file = await Post("describe-file", new { projectPath = path, path = "app/Program.cs" });
        Assert.True(file.GetProperty("described").GetBoolean());

        // An unknown symbol id gets 422, with the id in the error.
        var unknown = await Post("describe-symbol", new { projectPath = path, symbolId = "no-such-symbol" }, HttpStatusCode.UnprocessableEntity);
        Assert.Contains("no-such-symbol", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SetsADescriptionByHandAndThroughTheMcpServer()
    {
        var path = await ProjectAsync();
        var add = await IdAsync(path, "Demo.Calculator.Add(int, int)");

        // set-description answers with the source file and the .doc.ttl script it wrote to;
        // parameters are keyed by parameter name.
        var set = await Post("set-description", new { projectPath = path, symbolId = add, summary = "Adds two numbers.", parameters = new Dictionary<string, string> { ["a"] = "The first." } });
        Assert.Equal(("app/Calc.cs", ".mde-code/app/Calc.cs.doc.ttl"), (set.GetProperty("path").GetString(), set.GetProperty("script").GetString()));
        Assert.Equal("Adds two numbers.", (await Get("symbols/" + add, path)).GetProperty("summary").GetString());
        // A call that gives both a symbol and a path is refused; each call has one target.
        var both = await Post("set-description", new { projectPath = path, symbolId = add, path = "app/Calc.cs", summary = "x" }, HttpStatusCode.UnprocessableEntity);
        Assert.Contains("only one", both.GetProperty("error").GetString());

        // Starts the MCP server built with the service as a child process over stdio, with only
        // the code tool group, and points it at the running service's port.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp"),
            Arguments = ["--groups", "code"],
            EnvironmentVariables = new Dictionary<string, string?> { ["MDEXPLORER_PORT"] = new Uri(service.BaseUrl).Port.ToString() },
        }));
        // The MCP tool takes the project by folder name and the symbol by qualified name, not by
        // id.
        var answer = await client.CallToolAsync("code_set_description", new Dictionary<string, object?>
            { ["project"] = Path.GetFileName(path), ["symbol"] = "Demo.Calculator.Add(int, int)", ["summary"] = "Sums a and b." });
        Assert.DoesNotContain("Error", Assert.IsType<TextContentBlock>(Assert.Single(answer.Content)).Text);
        Assert.Equal("Sums a and b.", (await Get("symbols/" + add, path)).GetProperty("summary").GetString());
    }

    [Fact]
    public async Task StopsARunningDescriptionAndResumesIt()
    {
        var path = await ProjectAsync();
        var many = Path.Combine(path, "many");
        await using var window = await Window.OpenAsync(service);

        await Post("describe", new { projectPath = path, folderPath = many, connectionId = window.Hub.ConnectionId });
        // describing is the index of the first describing message, so the stop is sent only once
        // the run is under way.
        var (_, describing) = await window.PhaseAsync(0, "describing");
        Assert.Equal("many", (await Post("describe/stop", new { projectPath = path, folder = "many" })).GetProperty("stopping").GetString());
        // The search starts at that index; at is kept so that the resumed run's end is looked for
        // only after it.
        var (end, at) = await window.PhaseAsync(describing, "cancelled", "done");
        Assert.Equal("cancelled", end.GetProperty("phase").GetString());
        var stopped = (await Get("background", path)).GetProperty("descriptions").EnumerateArray()
            .Single(r => r.GetProperty("run").GetProperty("programFolder").GetString() == "many");
        Assert.Equal("stopped", stopped.GetProperty("state").GetString());
        // A second stop finds no running run for the folder and gets 404.
        await Post("describe/stop", new { projectPath = path, folder = "many" }, HttpStatusCode.NotFound);
        // A run the user stopped is no interruption: it is not among those to pick up again.
        Assert.Equal(0, (await Get("describe/interrupted", path)).GetArrayLength());

        // Resume restarts the run the user stopped and reports to this window again.
        var resumed = await Post("describe/resume", new { projectPath = path, folder = "many", connectionId = window.Hub.ConnectionId });
        Assert.True(resumed.GetProperty("resumed").GetBoolean());
        // at + 1 skips the cancelled message, so this finds the resumed run's own end.
        var (finished, _) = await window.PhaseAsync(at + 1, "done", "error", "cancelled");
        Assert.Equal("done", finished.GetProperty("phase").GetString());
        Assert.Equal(0, (await Get("describe/preview?folderPath=" + Uri.EscapeDataString(many), path)).GetProperty("missing").GetInt32());
        // Once the run has finished there is nothing to resume, so a second resume gets 404.
        await Post("describe/resume", new { projectPath = path, folder = "many", connectionId = window.Hub.ConnectionId }, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task ChoosesTheDescriptionModel()
    {
        var path = await ProjectAsync();
        var twice = await IdAsync(path, "Demo.Calculator.Twice(int)");
        // The model is a setting of the shared project, so finally clears it even when an
        // assertion fails, leaving the other tests on no chosen model.
        try
        {
            var chosen = await Get("description-model", path);
            // With no model chosen, model is null.
            Assert.Equal(("codex", "Codex", JsonValueKind.Null), (chosen.GetProperty("engine").GetString(), chosen.GetProperty("engineName").GetString(), chosen.GetProperty("model").ValueKind));

            // The model is stored trimmed.
            Assert.Equal("gpt-5.2", (await Post("description-model", new { projectPath = path, model = " gpt-5.2 " })).GetProperty("model").GetString());
            Assert.Equal("gpt-5.2", (await Get("description-model", path)).GetProperty("model").GetString());
            // With a model chosen, the engine name carries the model in parentheses.
            Assert.Equal("Codex (gpt-5.2)", (await Post("describe-symbol", new { projectPath = path, symbolId = twice })).GetProperty("engine").GetString());

            // A model the engine does not have: the engine's refusal is the answer.
            await Post("description-model", new { projectPath = path, model = "no-such-model" });
            var refused = await Post("describe-symbol", new { projectPath = path, symbolId = twice }, HttpStatusCode.UnprocessableEntity);
            Assert.Contains("no-such-model", refused.GetProperty("error").GetString());
        }
        finally
        {
            // An empty model clears the choice back to null.
            Assert.Equal(JsonValueKind.Null, (await Post("description-model", new { projectPath = path, model = "" })).GetProperty("model").ValueKind);
        }
        Assert.Equal(JsonValueKind.Null, (await Get("description-model", path)).GetProperty("model").ValueKind);
    }

    [Fact]
    public async Task ADescriptionOfAFolderNotAnalysedAnswersWithItsError()
    {
        var path = await ProjectAsync();
        var gone = Path.Combine(path, "gone");

        // gone is inside the project but was never created or analysed, so describe and preview
        // answer 409 with the folder in the error.
        var refused = await Post("describe", new { projectPath = path, folderPath = gone, connectionId = "c" }, HttpStatusCode.Conflict);
        Assert.Contains("gone", refused.GetProperty("error").GetString());
        await Get("describe/preview?folderPath=" + Uri.EscapeDataString(gone), path, HttpStatusCode.Conflict);
        // A folder outside the project is answered with 400 instead.
        await Post("describe", new { projectPath = path, folderPath = "/elsewhere", connectionId = "c" }, HttpStatusCode.BadRequest);
    }
}
