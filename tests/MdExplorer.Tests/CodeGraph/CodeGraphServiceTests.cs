using System.Net;
using System.Text.Json;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.Fuseki;
using MdExplorer.Tests.Service;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Tests.CodeGraph;

/// The code graph and the MCP code tools: a project's C# program folder analysed by the running service into the
/// Fuseki stand-in, then queried and its storage looked at.
[Collection("service")]
public class CodeGraphServiceTests(ServiceFixture service, FusekiFixture _)
{
    /// <summary>
    /// Static because xUnit makes a new instance of the class for each test; a second caller waits
    /// here for the first analysis instead of starting its own.
    /// </summary>
    static readonly SemaphoreSlim Once = new(1, 1);
    /// <summary>
    /// Null until an analysis has finished; it then holds the project path and the analyze answer.
    /// </summary>
    static (string Path, JsonElement Analysis)? _analysed;

    /// A project whose folder app/ holds a small C# program, its language chosen and analysed once.
    async Task<(string Path, JsonElement Analysis)> AnalysedAsync()
    {
        await Once.WaitAsync();
        try
        {
            // If an earlier call threw before the assignment below, this is still null and the
            // next caller tries again; the finally block releases the gate either way.
            if (_analysed is { } done) return done;
            var (_, path) = await service.NewProjectAsync(fill: p =>
            {
                Directory.CreateDirectory(Path.Combine(p, "app"));
                File.WriteAllText(Path.Combine(p, "app", "Calc.cs"),
                    "namespace Demo;\npublic class Calculator\n{\n    public int Add(int a, int b) => a + b;\n    public int Twice(int a) => Add(a, a);\n}\n");
                File.WriteAllText(Path.Combine(p, "app", "Program.cs"),
                    "namespace Demo;\npublic static class Program\n{\n    public static void Main() => System.Console.WriteLine(new Calculator().Twice(2));\n}\n");
            });
            var app = Path.Combine(path, "app");
            // The folder's language has to be chosen before analyze; the answer's MCP group "code"
            // is the one the MCP test later starts the server with.
            var languages = await Post("languages", new { projectPath = path, folderPath = app, languages = new[] { "csharp" } });
            Assert.Equal("code", languages.GetProperty("mcpGroups").GetString());
            var analysis = await Post("analyze", new { projectPath = path, folderPath = app });
            // Stores and returns the pair in one expression; .Value unwraps the nullable tuple.
            return (_analysed = (path, analysis)).Value;
        }
        finally
        {
            Once.Release();
        }
    }

    /// <summary>
    /// Tests that expect a refusal pass BadRequest as expected.
    /// </summary>
    Task<JsonElement> Post(string route, object body, HttpStatusCode expected = HttpStatusCode.OK) => service.CodeGraphPostAsync(route, body, expected);

    Task<JsonElement> Get(string route, string projectPath) => service.CodeGraphGetAsync(route, projectPath);

    /// <summary>
    /// Single throws when the name is missing or appears twice, so a lookup also asserts it is
    /// unique, e.g. Id(found, "Demo.Calculator.Twice(int)").
    /// </summary>
    static string Id(JsonElement symbols, string qualifiedName) =>
        symbols.EnumerateArray().Single(s => s.GetProperty("qualifiedName").GetString() == qualifiedName).GetProperty("id").GetString()!;

    [Fact]
    public async Task AnalysesAProgramFolderIntoTheGraph()
    {
        var (path, analysis) = await AnalysedAsync();

        var folder = analysis.GetProperty("folder");
        Assert.Equal(JsonValueKind.Null, folder.GetProperty("error").ValueKind);
        // Both files are in the perimeter, both are parsed on this first run, and both are loaded
        // into the store.
        Assert.Equal((2, 2, 2), (folder.GetProperty("filesInPerimeter").GetInt32(), folder.GetProperty("reparsed").GetInt32(), folder.GetProperty("load").GetProperty("loaded").GetInt32()));
        var status = await Get("status", path);
        Assert.Equal((2, 0), (status.GetProperty("files").GetInt32(), status.GetProperty("scriptsPending").GetInt32()));
        // The five known symbols are Calculator, Add, Twice, Program and Main; "at least" leaves
        // room for any others the analyser counts.
        Assert.True(status.GetProperty("symbols").GetInt32() >= 5);
        // Unchanged sources are not read again; a folder that is not there is an answer, not a failure.
        var again = (await Post("analyze", new { projectPath = path, folderPath = Path.Combine(path, "app") })).GetProperty("folder");
        // A second analyze with no edits parses nothing again.
        Assert.Equal(0, again.GetProperty("reparsed").GetInt32());
        var missing = (await Post("analyze", new { projectPath = path, folderPath = Path.Combine(path, "gone") })).GetProperty("folder");
        Assert.Contains("gone", missing.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ReanalysisFollowsChangedAndRemovedFiles()
    {
        // Uses its own project because it edits and deletes files, which would change the shared
        // project's counts.
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, "lib"));
            File.WriteAllText(Path.Combine(p, "lib", "A.cs"), "namespace L;\npublic class A { }\n");
            File.WriteAllText(Path.Combine(p, "lib", "B.cs"), "namespace L;\npublic class B { }\n");
        });
        var lib = Path.Combine(path, "lib");
        await Post("languages", new { projectPath = path, folderPath = lib, languages = new[] { "csharp" } });
        await Post("analyze", new { projectPath = path, folderPath = lib });

        File.WriteAllText(Path.Combine(lib, "A.cs"), "namespace L;\npublic class A { public void Run() { } }\n");
        File.Delete(Path.Combine(lib, "B.cs"));
        var folder = (await Post("analyze", new { projectPath = path, folderPath = lib })).GetProperty("folder");

        // A.cs was changed, so one file is parsed again; B.cs was deleted, so one script is
        // removed.
        Assert.Equal((1, 1), (folder.GetProperty("reparsed").GetInt32(), folder.GetProperty("scriptsRemoved").GetInt32()));
        // The per-file Turtle under .mde-code mirrors the source path, and the deleted source's
        // file must go too.
        Assert.False(File.Exists(Path.Combine(path, ".mde-code", "lib", "B.cs.ast.ttl")));
        Assert.Equal(1, (await Get("status", path)).GetProperty("files").GetInt32());
        // Run exists only in the rewritten A.cs, so exactly one symbol resolves.
        Assert.Single((await Get("symbols/resolve?q=Run", path)).EnumerateArray());
    }

    [Fact]
    public async Task AnswersQuestionsOnTheGraph()
    {
        var (path, _) = await AnalysedAsync();

        var found = await Get("symbols/resolve?q=Twice", path);
        var twice = Id(found, "Demo.Calculator.Twice(int)");
        Assert.EndsWith("app/Calc.cs", found[0].GetProperty("absolutePath").GetString());
        Assert.Equal("Twice", (await Get("symbols/" + twice, path)).GetProperty("name").GetString());
        var outline = await Get("outline?path=app/Calc.cs", path);
        var add = Id(outline.GetProperty("symbols"), "Demo.Calculator.Add(int, int)");
        // Calc.cs holds three symbols: Calculator, Add and Twice.
        Assert.Equal(3, outline.GetProperty("symbols").GetArrayLength());
        Assert.Contains("Demo.Calculator.Twice(int)", (await Get("symbols/search?q=twi", path)).EnumerateArray().Select(s => s.GetProperty("qualifiedName").GetString()));

        // Twice calls only Add, so its calls neighbours hold a single entry.
        var callee = (await Get($"neighbors?id={twice}&relation=calls", path)).EnumerateArray().Single();
        Assert.Equal(add, callee.GetProperty("symbol").GetProperty("id").GetString());
        var impact = (await Get($"impact?id={add}", path)).EnumerateArray().Select(e => e.GetProperty("symbol").GetProperty("qualifiedName").GetString()).ToList();
        Assert.Contains("Demo.Program.Main()", impact);
        var main = Id(await Get("symbols/resolve?q=Main", path), "Demo.Program.Main()");
        // Main reaches Add through two calls, Main to Twice and Twice to Add, which gives the
        // length of 2.
        Assert.Equal(2, (await Get($"path?from={main}&to={add}", path)).GetArrayLength());

        Assert.Equal(2, (await Get("overview?folder=app", path)).GetProperty("files").GetInt32());
        Assert.Contains("code:Symbol", (await Get("ontology", path)).GetProperty("tbox").GetString());
        // There are at least two calls edges: Main to Twice and Twice to Add.
        Assert.Contains((await Get("schema", path)).GetProperty("relations").EnumerateArray(), r => r.GetProperty("relation").GetString() == "calls" && r.GetProperty("count").GetInt32() >= 2);

        var rows = await Post("sparql", new { projectPath = path, query = "SELECT ?n WHERE { ?s code:kind \"class\" ; code:name ?n } ORDER BY ?n" });
        Assert.Equal(["Calculator", "Program"], rows.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("n").GetString()));
        // An update query is refused with BadRequest.
        await Post("sparql", new { projectPath = path, query = "DELETE WHERE { ?s ?p ?o }" }, HttpStatusCode.BadRequest);
        var entries = await Post("query", new { projectPath = path, name = "entry-points", parameters = new { folder = "app" } });
        Assert.Equal("Demo.Program.Main()", entries[0].GetProperty("symbol").GetProperty("qualifiedName").GetString());
        // flow-from with no parameters is refused.
        await Post("query", new { projectPath = path, name = "flow-from" }, HttpStatusCode.BadRequest);
    }

    /// An agent's navigation load that failed (the store could not be reached) is run again by the next agent
    /// caller on the same graph version, not answered with the same failure.
    [Fact]
    public async Task AFailedNavigationLoadRunsAgain()
    {
        var (path, _) = await AnalysedAsync();
        // Builds a store outside the service, aimed at whatever endpoint it is given.
        static CodeGraphStore Store(string endpoint) => new(new FusekiProcessManager(null, endpoint, NullLogger<FusekiProcessManager>.Instance),
            new FusekiClient(new HttpClient()), NullLogger<CodeGraphStore>.Instance);
        // Runs the loads under the agent budget; disposing the scope ends it.
        using var budget = CodeQueryBudget.Begin(CodeQueryBudget.ForAgent);
        // A free port with nothing listening on it makes the load fail.
        await Assert.ThrowsAnyAsync<Exception>(() => Store($"http://127.0.0.1:{StandInServer.FreePort()}").NavigationEdgesAsync(path));
        Assert.Contains(await Store(ServiceFixture.Environment["Fuseki__Endpoint"]).NavigationEdgesAsync(path), e => e.Relation == "calls");
    }

    [Fact]
    public async Task ServesTheGraphPageAndItsFiles()
    {
        var (_, path) = await service.NewProjectAsync();

        var page = await service.Http.GetStringAsync("/api/codegraph/view?projectPath=" + Uri.EscapeDataString(path));
        var files = System.Text.RegularExpressions.Regex.Matches(page, "(?:href|src)=\"(/javascripts/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        // The page refers to four files under /javascripts/, and each must be served with 200.
        Assert.Equal(4, files.Count);
        foreach (var file in files)
            Assert.True((await service.Http.GetAsync(file)).StatusCode == HttpStatusCode.OK, file);
    }

    /// The map of the program folders: a part's links are those of its own files only.
    [Fact]
    public async Task MapsTheProgramFolders()
    {
        // Its own project, with two program folders, app and lib.
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, "app"));
            Directory.CreateDirectory(Path.Combine(p, "lib"));
            File.WriteAllText(Path.Combine(p, "app", "Calc.cs"), "namespace A;\npublic class Calc\n{\n    public int Add(int a) => a;\n    public int Twice(int a) => Add(a) + Add(a);\n}\n");
            File.WriteAllText(Path.Combine(p, "lib", "Unit.cs"), "namespace L;\npublic class Unit { }\n");
        });
        foreach (var folder in new[] { "app", "lib" })
            await Post("languages", new { projectPath = path, folderPath = Path.Combine(path, folder), languages = new[] { "csharp" } });
        // Analyze is called without a folderPath here, and both folders then appear in the map.
        await Post("analyze", new { projectPath = path });

        var map = await Get("map", path);
        Assert.Equal(["app", "lib"], map.GetProperty("groups").EnumerateArray().Select(g => g.GetProperty("folder").GetString()));
        // Unit.cs has no calls, so lib has no links even though app has links of its own.
        Assert.Equal(0, (await Get("map-links?part=lib", path)).GetProperty("links").GetArrayLength());
    }

    [Fact]
    public async Task TellsAndCompactsTheStorage()
    {
        var (path, _) = await AnalysedAsync();

        Assert.True((await service.Http.GetAsync("/api/codegraph/storage")).IsSuccessStatusCode);
        var health = await Get("database-health", path);
        // Exactly one project is flagged as current, and it must be the shared one.
        var project = health.GetProperty("projects").EnumerateArray().Single(p => p.GetProperty("current").GetBoolean());
        Assert.Equal((path, true), (project.GetProperty("path").GetString(), project.GetProperty("known").GetBoolean()));
        Assert.True(project.GetProperty("triples").GetInt32() > 0);
        var alignment = health.GetProperty("alignment");
        // Two Turtle files are on disk and two are in the graph, so none is missing.
        Assert.Equal((2, 2, 0), (alignment.GetProperty("onDisk").GetInt32(), alignment.GetProperty("inGraph").GetInt32(), alignment.GetProperty("missingInGraph").GetInt32()));
        await Post("compact", new { projectPath = path });
        // Compacting keeps both files in the graph.
        Assert.Equal(2, (await Get("status", path)).GetProperty("files").GetInt32());
    }

    [Fact]
    public async Task CodeToolsAnswerThroughTheMcpServer()
    {
        var (path, _) = await AnalysedAsync();
        var name = Path.GetFileName(path);
        // Starts the MCP server from the service's build output as a child over stdio, with only
        // the code tools, and points it at the service's port through MDEXPLORER_PORT.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp"),
            Arguments = ["--groups", "code"],
            EnvironmentVariables = new Dictionary<string, string?> { ["MDEXPLORER_PORT"] = new Uri(service.BaseUrl).Port.ToString() },
        }));
        // Each tool answer must hold exactly one text block.
        string Text(CallToolResult result) => Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;

        var found = JsonDocument.Parse(Text(await client.CallToolAsync("code_find_symbol", new Dictionary<string, object?> { ["project"] = name, ["query"] = "Calculator" }))).RootElement;
        Assert.Equal("Demo.Calculator", found[0].GetProperty("qualifiedName").GetString());
        var neighbors = Text(await client.CallToolAsync("code_neighbors", new Dictionary<string, object?>
            { ["project"] = name, ["symbol"] = "Demo.Calculator.Add(int, int)", ["direction"] = "in" }));
        Assert.Contains("Demo.Calculator.Twice(int)", neighbors);
    }
}
