/*
 * Runs the code graph's enrichment rules and seeds end to end through the running service and the
 * Fuseki fixture. Every test but the seed test uses one project, written and analysed on first use
 * by AnalysedAsync, which a static semaphore guards and static fields cache, so those tests all
 * read the same graph. The rule tests mostly call rules/try and rules/propose, then read a rule's
 * effect back through symbols/resolve and neighbors. The seed test builds its own project in a
 * language defined inside it.
 */
using System.Net;
using System.Text.Json;
using MdExplorer.Tests.Service;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Tests.CodeGraph;

/// Enrichment rules and seeds through the running service and the Fuseki stand-in: enrichment rules on an analysed C# program
/// (a call whose string names a method), and seeds over a rule-based language of the project.
[Collection("service")]
public class CodeRulesSeedsTests(ServiceFixture service, FusekiFixture _)
{
    /// <summary>
    /// Lets only one test at a time build the shared project. The others wait, then find the cached
    /// path.
    /// </summary>
    static readonly SemaphoreSlim Once = new(1, 1);
    /// <summary>
    /// Null until the shared project has been written and analysed. It stays null if that fails, so
    /// the next caller tries again.
    /// </summary>
    static string? _analysed;
    /// <summary>
    /// The warnings of the shared project's analysis, kept for the test about the query catalog.
    /// </summary>
    static JsonElement _catalogMisses;

    /// <summary>
    /// Finds calls to Dispatch, reads their first argument's string and splits it at the last '.',
    /// taking the owner from the string. So "Handlers.Save" gives owner Handlers and method Save,
    /// which the try test expects to reach Demo.Handlers.Save().
    /// </summary>
    const string Dispatch = """
        {"id": "router-dispatch", "description": "Dispatch names the handler it runs",
         "call": {"callee": "Dispatch", "argument": 0}, "split": {"separator": ".", "at": "last"}, "owner": {"from": "string"}}
        """;
    /// <summary>
    /// Parsed once and placed inside request bodies, where it serialises as a JSON object rather
    /// than as a string.
    /// </summary>
    static readonly JsonElement DispatchRule = JsonDocument.Parse(Dispatch).RootElement;

    /// A project whose app/ holds Router.Run calling Dispatch("Handlers.Save") and Dispatch("Handlers.Load"), a generic
    /// DI registration, a ServiceLoader file and a call reading a query of an XML catalog, analysed once.
    async Task<string> AnalysedAsync()
    {
        await Once.WaitAsync();
        try
        {
            // The check runs inside the semaphore, so two tests that start together never build
            // two projects.
            if (_analysed != null) return _analysed;
            var (_, path) = await service.NewProjectAsync(fill: p =>
            {
                Directory.CreateDirectory(Path.Combine(p, "app"));
                File.WriteAllText(Path.Combine(p, "app", "Handlers.cs"),
                    "namespace Demo;\npublic class Handlers\n{\n    public void Save() { }\n    public void Load() { }\n}\n");
                // Run's two Dispatch calls fall on the seventh and eighth lines of Router.cs. The
                // propose test checks sample sites by those lines.
                File.WriteAllText(Path.Combine(p, "app", "Router.cs"),
                    "namespace Demo;\npublic class Router\n{\n    public void Dispatch(string action) { }\n    public void Run()\n    {\n" +
                    "        Dispatch(\"Handlers.Save\");\n        Dispatch(\"Handlers.Load\");\n    }\n}\n");
                // The generic call AddScoped<IStore, DiskStore> is what the registration rule
                // reads, as type argument 0 and type argument 1.
                File.WriteAllText(Path.Combine(p, "app", "Setup.cs"),
                    "namespace Demo;\npublic interface IStore { void Put(); }\npublic class DiskStore : IStore { public void Put() { } }\n" +
                    "public class Services { public void AddScoped<TService, TImpl>() { } }\n" +
                    "public class Setup\n{\n    public void Configure(Services services) => services.AddScoped<IStore, DiskStore>();\n}\n");
                Directory.CreateDirectory(Path.Combine(p, "app", "META-INF", "services"));
                // A ServiceLoader file: its name is the abstraction and its line is the
                // implementation. The '#' line is a comment.
                File.WriteAllText(Path.Combine(p, "app", "META-INF", "services", "Demo.IStore"), "# the store\nDemo.DiskStore\n");
                // A catalog of named queries (a language of the project with an xml section) and a call that reads one.
                Directory.CreateDirectory(Path.Combine(p, ".mde-languages", "sqlcat"));
                // The sqlcat language reads .sqlxml files. Each //query element is a query named
                // by its name attribute, and a call to a method Query whose argument 0 is a string
                // names the query it loads.
                File.WriteAllText(Path.Combine(p, ".mde-languages", "sqlcat", "language.yml"),
                    "schema: 1\nid: sqlcat\nname: SQL catalog\nversion: 1\nextensions: [.sqlxml]\n" +
                    "xml:\n  queries:\n    - match: //query\n      name: \"@name\"\n  loaders:\n    - method: Query\n      name: 0\n");
                File.WriteAllText(Path.Combine(p, "app", "orders.sqlxml"),
                    "<queries>\n  <query name=\"byId\">SELECT * FROM orders WHERE id = {0}</query>\n</queries>\n");
                // One asks for "byId", which the catalog holds, and gets a link. Other asks for
                // "nope" on the sixth line of Orders.cs, and gets only a warning.
                File.WriteAllText(Path.Combine(p, "app", "Orders.cs"),
                    "namespace Demo;\npublic class Db { public string Query(string name) => name; }\n" +
                    "public class Orders\n{\n    public string One(Db db) => db.Query(\"byId\");\n    public string Other(Db db) => db.Query(\"nope\");\n}\n");
            });
            // The folder is given both languages before the analysis, so that it reads the catalog
            // as well as the C# files.
            await Post("languages", new { projectPath = path, folderPath = Path.Combine(path, "app"), languages = new[] { "csharp", "sqlcat" } });
            _catalogMisses = (await Post("analyze", new { projectPath = path, folderPath = Path.Combine(path, "app") })).GetProperty("folder").GetProperty("warnings");
            // The path is cached only after the analysis returned OK; an assertion failing earlier
            // leaves the next test to try again.
            return _analysed = path;
        }
        finally
        {
            // Released in finally, so a failed build does not leave the other tests waiting for
            // good.
            Once.Release();
        }
    }

    Task<JsonElement> Post(string route, object body, HttpStatusCode expected = HttpStatusCode.OK) => service.CodeGraphPostAsync(route, body, expected);

    Task<JsonElement> Get(string route, string projectPath) => service.CodeGraphGetAsync(route, projectPath);

    /// <summary>
    /// Lists the qualified names that Run dispatches to, in sorted order so that assertions do not
    /// depend on the order the graph returns them in. The list is empty while no dispatch rule is
    /// in force.
    /// </summary>
    async Task<List<string>> DispatchedFromRunAsync(string path)
    {
        // The first hit for "Run" is taken as Router.Run; the project declares no other method by
        // that name.
        var run = (await Get("symbols/resolve?q=Run", path))[0].GetProperty("id").GetString();
        return (await Get($"neighbors?id={run}", path)).EnumerateArray()
            .Where(e => e.GetProperty("relation").GetString() == "dispatches")
            .Select(e => e.GetProperty("symbol").GetProperty("qualifiedName").GetString()!).Order().ToList();
    }

    [Fact]
    public async Task ARuleLinksTheMethodsNamedByStringsUntilItIsWithdrawn()
    {
        var path = await AnalysedAsync();

        // Try only previews the rule. It is not saved, which is why no dispatch edges exist until
        // the proposal is applied further on.
        var tried = await Post("rules/try", new { projectPath = path, rule = DispatchRule });
        Assert.True(tried.GetProperty("accepted").GetBoolean());
        // The sample follows the calls' order in Router.cs, Save before Load.
        Assert.Equal(["Handlers.Save", "Handlers.Load"], tried.GetProperty("sample").EnumerateArray().Select(s => s.GetProperty("value").GetString()));
        Assert.Equal("Demo.Handlers.Save()", tried.GetProperty("sample")[0].GetProperty("targets")[0].GetProperty("memberQualifiedName").GetString());

        // A proposal shows every sample site checked in the source, else it is refused.
        var partlyChecked = await Post("rules/propose", new { projectPath = path, rule = DispatchRule, problem = "Run's handlers are hidden",
            sampleChecks = new[] { new { path = "app/Router.cs", line = 7, ok = true } } }, HttpStatusCode.UnprocessableEntity);
        Assert.Contains("app/Router.cs:8", partlyChecked.GetProperty("error").GetString());
        var proposal = new { projectPath = path, rule = DispatchRule, problem = "Run's handlers are hidden",
            sampleChecks = new[] { new { path = "app/Router.cs", line = 7, ok = true }, new { path = "app/Router.cs", line = 8, ok = true } },
            furtherAnalyses = new[] { new { title = "Who registers the handlers" } } };
        var id = (await Post("rules/propose", proposal)).GetProperty("proposalId").GetString();
        Assert.Equal(id, (await Get("rules/proposals", path))[0].GetProperty("id").GetString());
        // The preview of a stored proposal resolves both Dispatch strings, which gives 2, yet
        // still writes no edge, as the next line confirms.
        Assert.Equal(2, (await Post("rules/proposals/preview", new { projectPath = path, proposalId = id })).GetProperty("resolved").GetInt32());
        Assert.Empty(await DispatchedFromRunAsync(path));

        // Applying stores the rule together with its further analyses, drops the proposal and
        // links Run to both handlers.
        await Post("rules/proposals/apply", new { projectPath = path, proposalId = id });
        var rules = await Get("rules", path);
        Assert.Equal("router-dispatch", rules.GetProperty("rules")[0].GetProperty("id").GetString());
        Assert.Equal("Who registers the handlers", rules.GetProperty("analyses")[0].GetProperty("title").GetString());
        Assert.Equal(0, (await Get("rules/proposals", path)).GetArrayLength());
        Assert.Equal(["Demo.Handlers.Load()", "Demo.Handlers.Save()"], await DispatchedFromRunAsync(path));

        // Removing the rule also takes its edges out of the graph.
        Assert.True((await Post("rules/remove", new { projectPath = path, ruleId = "router-dispatch", reason = "test", removedBy = "test" })).GetProperty("removed").GetBoolean());
        Assert.Equal(0, (await Get("rules", path)).GetProperty("rules").GetArrayLength());
        Assert.Empty(await DispatchedFromRunAsync(path));

        // A proposal the user turns down leaves no rule.
        var declined = (await Post("rules/propose", proposal)).GetProperty("proposalId").GetString();
        Assert.True((await Post("rules/proposals/discard", new { projectPath = path, proposalId = declined })).GetProperty("removed").GetBoolean());
        Assert.Equal(0, (await Get("rules/proposals", path)).GetArrayLength());
        Assert.Equal(0, (await Get("rules", path)).GetProperty("rules").GetArrayLength());
    }

    [Fact]
    public async Task RulesOfTheWrongShapeOrThatResolveTooLittleAreRefused()
    {
        var path = await AnalysedAsync();

        // An unknown key, position, inside "call" is refused with 422, and the error quotes the
        // key.
        var unknown = JsonDocument.Parse(Dispatch.Replace("\"argument\": 0}", "\"argument\": 0, \"position\": 1}")).RootElement;
        var refused = await Post("rules/try", new { projectPath = path, rule = unknown }, HttpStatusCode.UnprocessableEntity);
        Assert.Contains("'position'", refused.GetProperty("error").GetString());
        // A rule without an owner section is refused, and the error says so.
        var noOwner = JsonDocument.Parse(Dispatch.Replace(", \"owner\": {\"from\": \"string\"}", "")).RootElement;
        Assert.Contains("owner", (await Post("rules/try", new { projectPath = path, rule = noOwner }, HttpStatusCode.UnprocessableEntity)).GetProperty("error").GetString());

        // Strings that name no method of the graph: tried, the rule is not accepted; proposed, it is refused.
        var elsewhere = JsonDocument.Parse(Dispatch.Replace("{\"from\": \"string\"}", "{\"from\": \"class\", \"class\": \"Demo.Nowhere\"}")
            .Replace(", \"split\": {\"separator\": \".\", \"at\": \"last\"}", "")).RootElement;
        Assert.False((await Post("rules/try", new { projectPath = path, rule = elsewhere })).GetProperty("accepted").GetBoolean());
        var rejected = await Post("rules/propose", new { projectPath = path, rule = elsewhere, problem = "p" }, HttpStatusCode.UnprocessableEntity);
        Assert.StartsWith("Rule rejected", rejected.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ARegistrationRuleLinksAnAbstractionToItsImplementation()
    {
        var path = await AnalysedAsync();
        // Anchored on calls to AddScoped, it takes generic type argument 0 as the abstraction and
        // generic type argument 1 as the implementation.
        var rule = JsonDocument.Parse("""
            {"id": "di-scoped", "kind": "registration", "description": "DI bindings", "anchor": {"call": "AddScoped"},
             "abstraction": {"from": "argument", "generic": 0}, "implementation": {"from": "argument", "generic": 1}}
            """).RootElement;

        var tried = await Post("rules/try", new { projectPath = path, rule });
        Assert.True(tried.GetProperty("accepted").GetBoolean());
        // One AddScoped call in the project, so one sample, written abstraction → implementation.
        Assert.Equal("Demo.IStore → Demo.DiskStore", tried.GetProperty("sample")[0].GetProperty("value").GetString());
        // The interface resolves to the class, and its method to the class's.
        Assert.Equal(2, tried.GetProperty("edgeCount").GetInt32());

        // Without a rule, the analysis reads the folder's ServiceLoader files (META-INF/services) the same way.
        var store = (await Get("symbols/resolve?q=IStore", path))[0].GetProperty("id").GetString();
        var resolved = (await Get($"neighbors?id={store}&relation=resolvesTo", path)).EnumerateArray().Single();
        Assert.Equal("Demo.DiskStore", resolved.GetProperty("symbol").GetProperty("qualifiedName").GetString());
    }

    [Fact]
    public async Task TheAnalysisLinksACallToTheQueryItReadsFromAnXmlCatalog()
    {
        var path = await AnalysedAsync();

        // One's query link is stored with the relation dispatches, like the links that a rule
        // writes.
        var one = (await Get("symbols/resolve?q=One", path))[0].GetProperty("id").GetString();
        var query = (await Get($"neighbors?id={one}&relation=dispatches", path)).EnumerateArray().Single().GetProperty("symbol");
        // The query symbol's qualified name is the catalog's path, then ':', then the query's name
        // attribute.
        Assert.Equal(("query", "app/orders.sqlxml:byId"), (query.GetProperty("kind").GetString(), query.GetProperty("qualifiedName").GetString()));
        // A name the catalog does not hold is told, not linked.
        Assert.Contains(_catalogMisses.EnumerateArray(), w => w.ToString().Contains("app/Orders.cs:6: nope"));
    }

    [Fact]
    public async Task CodeRuleTryThroughTheMcpServer()
    {
        var path = await AnalysedAsync();
        // Starts the MCP server from the service's build output for the test configuration,
        // limited to the "code" tool group. The port variable points it at the running service.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp"),
            Arguments = ["--groups", "code"],
            EnvironmentVariables = new Dictionary<string, string?> { ["MDEXPLORER_PORT"] = new Uri(service.BaseUrl).Port.ToString() },
        }));

        // The MCP tool takes the project by its folder name rather than its full path.
        var result = await client.CallToolAsync("code_rule_try", new Dictionary<string, object?> { ["project"] = Path.GetFileName(path), ["rule"] = DispatchRule });
        // The tool answers with exactly one text block, which holds the preview as JSON.
        var preview = JsonDocument.Parse(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text).RootElement;
        Assert.Equal((2, true), (preview.GetProperty("resolved").GetInt32(), preview.GetProperty("accepted").GetBoolean()));
    }

    [Fact]
    public async Task ASeedAnalysesTheClosureOfItsFile()
    {
        // A rule-based language of the project: "use <file>" imports another file.
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, ".mde-languages", "toy"));
            // Defines "toy": .toy files with '#' line comments, where a line "use X" imports the
            // file X. An import that does not resolve is kept as external.
            File.WriteAllText(Path.Combine(p, ".mde-languages", "toy", "language.yml"),
                "schema: 1\nid: toy\nname: Toy\nversion: 1\nextensions: [.toy]\nlexical:\n  lineComment: \"#\"\n" +
                "references:\n  - relation: imports\n    pattern: '^\\s*use\\s+(?<target>\\S+)'\n    resolve: file\n    unresolved: external\n");
            Directory.CreateDirectory(Path.Combine(p, "src"));
            // a uses b and c, b uses c, c uses nothing and nothing uses d. The closure of a is
            // therefore a, b and c, three files.
            File.WriteAllText(Path.Combine(p, "src", "a.toy"), "use b.toy\nuse c.toy\n");
            File.WriteAllText(Path.Combine(p, "src", "b.toy"), "use c.toy\n");
            File.WriteAllText(Path.Combine(p, "src", "c.toy"), "# leaf\n");
            File.WriteAllText(Path.Combine(p, "src", "d.toy"), "# not used\n");
        });
        // Sorted, so the comparison does not depend on the order the service lists files in.
        static List<string?> Files(JsonElement e) => e.EnumerateArray().Select(f => f.GetProperty("path").GetString()).Order().ToList();

        var preview = await Post("seeds/preview", new { projectPath = path, seed = "src/a.toy" });
        Assert.Equal(["src/a.toy", "src/b.toy", "src/c.toy"], Files(preview.GetProperty("files")));
        // A preview writes nothing to the project, not even its .development.yml.
        Assert.False(File.Exists(Path.Combine(path, ".development.yml")));

        // Applying the seed analyses its closure: three files loaded, one seed recorded, three
        // files in the graph.
        var applied = await Post("seeds/apply", new { projectPath = path, seed = "src/a.toy" });
        Assert.Equal(3, applied.GetProperty("outcome").GetProperty("loaded").GetInt32());
        var seed = Assert.Single((await Get("seeds", path)).EnumerateArray());
        Assert.Equal(("src/a.toy", 3), (seed.GetProperty("seed").GetString(), seed.GetProperty("files").GetInt32()));
        Assert.Equal(3, (await Get("status", path)).GetProperty("files").GetInt32());

        // A closure that changed since it was confirmed is analysed only once confirmed again.
        File.WriteAllText(Path.Combine(path, "src", "c.toy"), "use d.toy\n");
        // Without confirm, the service only reports the added file and leaves the graph at three
        // files.
        var changed = await Post("seeds/analyze", new { projectPath = path, seed = "src/a.toy" });
        Assert.Equal((true, "src/d.toy"), (changed.GetProperty("needsConfirmation").GetBoolean(), changed.GetProperty("added")[0].GetString()));
        Assert.Equal(3, (await Get("status", path)).GetProperty("files").GetInt32());
        await Post("seeds/analyze", new { projectPath = path, seed = "src/a.toy", confirm = true });
        Assert.Equal(4, (await Get("status", path)).GetProperty("files").GetInt32());

        // Removing the seed removes the scripts of all four files and empties the graph.
        var removed = await Post("seeds/remove", new { projectPath = path, seed = "src/a.toy" });
        Assert.Equal(4, removed.GetProperty("outcome").GetProperty("scriptsRemoved").GetInt32());
        Assert.Equal(0, (await Get("seeds", path)).GetArrayLength());
        Assert.Equal(0, (await Get("status", path)).GetProperty("files").GetInt32());

        // A proposal is only stored. A seed naming a file that does not exist is refused with 422,
        // and the error names the file.
        var proposal = await Post("seeds/propose", new { projectPath = path, seeds = new[] { "src/d.toy" }, reason = "who uses d", proposedBy = "MarkAgent" });
        Assert.Equal("src/d.toy", proposal.GetProperty("seeds")[0].GetString());
        Assert.Contains("nope.toy", (await Post("seeds/propose", new { projectPath = path, seeds = new[] { "src/nope.toy" }, reason = "r" }, HttpStatusCode.UnprocessableEntity)).GetProperty("error").GetString());
        var pending = Assert.Single((await Get("seeds/proposals", path)).EnumerateArray());
        Assert.Equal("who uses d", pending.GetProperty("reason").GetString());
        // Marking the proposal done takes it off the pending list.
        Assert.True((await Post("seeds/proposals/done", new { projectPath = path, seed = "src/d.toy" })).GetProperty("removed").GetBoolean());
        Assert.Equal(0, (await Get("seeds/proposals", path)).GetArrayLength());
    }
}
