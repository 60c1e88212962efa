/*
 * Installs and removes code-graph add-ons through the service and checks the analysis they make
 * possible: the java and python grammars, then the C/C++ compiler. The add-on server is reached by
 * the service, and also directly through AddonsFixture.Http, which the test uses to make the
 * server offer a bad java package. Grammar and compiler state is not tied to a project: these
 * calls pass an empty projectPath, and the test starts by asserting that nothing is installed. At
 * the end the python grammar and the compiler are removed again.
 */
using System.Net;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// The tree-sitter grammars and the C/C++ compiler installed from the add-on server stand-in by the running
/// service, then the languages they bring analysed into the Fuseki stand-in.
[Collection("service")]
public class CodeGraphAddonsTests(ServiceFixture service, FusekiFixture _, AddonsFixture addons) : IClassFixture<AddonsFixture>
{
    /// <summary>
    /// Resolves a search term to the qualified names of all matching symbols.
    /// </summary>
    async Task<List<string?>> Resolve(string path, string q) =>
        (await service.CodeGraphGetAsync("symbols/resolve?q=" + q, path)).EnumerateArray().Select(s => s.GetProperty("qualifiedName").GetString()).ToList();

    /// <summary>
    /// Finds the one symbol with this exact qualified name and returns the qualified name of its
    /// single calls neighbor; Single fails if it calls none or several.
    /// </summary>
    async Task<string?> Callee(string path, string q, string qualifiedName)
    {
        var id = (await service.CodeGraphGetAsync("symbols/resolve?q=" + q, path)).EnumerateArray()
            .Single(s => s.GetProperty("qualifiedName").GetString() == qualifiedName).GetProperty("id").GetString();
        var callee = (await service.CodeGraphGetAsync($"neighbors?id={id}&relation=calls", path)).EnumerateArray().Single();
        return callee.GetProperty("symbol").GetProperty("qualifiedName").GetString();
    }

    async Task AnalyseAsync(string path, string folder, params string[] languages)
    {
        await service.CodeGraphPostAsync("languages", new { projectPath = path, folderPath = Path.Combine(path, folder), languages });
        var analysed = (await service.CodeGraphPostAsync("analyze", new { projectPath = path, folderPath = Path.Combine(path, folder) })).GetProperty("folder");
        // The folder's error is the assertion message, so a failed analysis shows why.
        Assert.True(analysed.GetProperty("error").ValueKind == JsonValueKind.Null, analysed.ToString());
    }

    /// <summary>
    /// Reads the compiler's installed flag when grammar is null; otherwise reads the installed flag
    /// of that grammar in the grammar list.
    /// </summary>
    async Task<bool> InstalledAsync(string route, string? grammar = null)
    {
        var answer = await service.CodeGraphGetAsync(route, "");
        return grammar == null ? answer.GetProperty("installed").GetBoolean()
            : answer.GetProperty("grammars").EnumerateArray().Single(g => g.GetProperty("id").GetString() == grammar).GetProperty("installed").GetBoolean();
    }

    async Task DeleteAsync(string route) => (await service.Http.DeleteAsync("/api/codegraph/" + route)).EnsureSuccessStatusCode();

    [Fact]
    public async Task AddOnsInstallAndTheirLanguagesAreAnalysed()
    {
        var grammars = await service.CodeGraphGetAsync("grammars", "");
        Assert.All(grammars.GetProperty("grammars").EnumerateArray(), g => Assert.False(g.GetProperty("installed").GetBoolean()));
        // rid is part of the package name used to tell the add-on server which java package to
        // corrupt.
        var rid = grammars.GetProperty("rid").GetString();

        // A zip that does not match its manifest's checksum is refused, and nothing is installed.
        (await addons.Http.PostAsync($"grammar-java-{rid}/bad-checksum", null)).EnsureSuccessStatusCode();
        var refused = await service.CodeGraphPostAsync("grammars/download", new { grammarId = "java" }, HttpStatusCode.BadRequest);
        Assert.Contains(new string('0', 64), refused.GetProperty("error").GetString());
        // After the refusal java is not installed; the loop below downloads java again and checks
        // that it succeeds.
        Assert.False(await InstalledAsync("grammars", "java"));
        foreach (var id in new[] { "java", "python" })
            Assert.Equal(id, (await service.CodeGraphPostAsync("grammars/download", new { grammarId = id })).GetProperty("id").GetString());
        Assert.True(await InstalledAsync("grammars", "python"));

        // The java and python files go under app/. The C++ file goes under native/, which is
        // analysed separately once the compiler is installed.
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, "app", "shop"));
            File.WriteAllText(Path.Combine(p, "app", "shop", "Orders.java"),
                "package shop;\n\npublic class Orders {\n    public void save(String name) {\n        new Store().put(name);\n    }\n}\n\nclass Store {\n    void put(String key) { }\n}\n");
            File.WriteAllText(Path.Combine(p, "app", "report.py"),
                "class Report:\n    def render(self):\n        return title()\n\n\ndef title():\n    return 'Orders'\n");
            Directory.CreateDirectory(Path.Combine(p, "native"));
            File.WriteAllText(Path.Combine(p, "native", "shapes.cpp"),
                "struct Square {\n    double side;\n    double area() const { return side * side; }\n};\n\ndouble total(const Square& s) { return s.area(); }\n");
        });
        await AnalyseAsync(path, "app", "java", "python");
        Assert.Contains("shop.Orders", await Resolve(path, "Orders"));
        // Python symbols are named by module path and class, as in app/report:Report, while java
        // symbols use the package, as in shop.Orders.
        Assert.Contains("app/report:Report", await Resolve(path, "Report"));
        Assert.Equal("shop.Store.put(String)", await Callee(path, "save", "shop.Orders.save(String)"));
        // Calls are resolved between symbols: save reaches Store.put, and render reaches the
        // module-level title.
        Assert.Equal("app/report:title", await Callee(path, "render", "app/report:Report.render"));

        await DeleteAsync("grammars/python");
        Assert.False(await InstalledAsync("grammars", "python"));

        Assert.False(await InstalledAsync("compiler"));
        // The compiler is installed before native/ is analysed as cpp.
        await service.CodeGraphPostAsync("compiler/download", new { });
        await AnalyseAsync(path, "native", "cpp");
        // C++ names keep the signature with a space before &, and methods are written with ::.
        Assert.Contains("total(const Square &)", await Resolve(path, "total"));
        Assert.Equal("Square::area()", await Callee(path, "total", "total(const Square &)"));
        // Deleting the compiler returns it to not installed, as it was at the start.
        await DeleteAsync("compiler");
        Assert.False(await InstalledAsync("compiler"));
    }
}
