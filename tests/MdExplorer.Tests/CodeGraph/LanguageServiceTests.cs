/*
 * Drives a page language defined by a project, and the machine-wide language library, through the
 * service's HTTP API. The first test takes a YAML definition through try, propose, apply,
 * analysis, export, undo and import; the second tests what gets refused; the third moves a package
 * from the library into a project and out again. Each test builds a fresh project with
 * PagesProjectAsync, which writes two template pages into web/ and gives that folder C#. The tests
 * then read .development.yml and .mde-languages to see what each step wrote or removed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// A page dialect tried, proposed, applied, analysed into the Fuseki stand-in and undone; its
/// package exported and imported; the machine-wide library taking it to another project.
[Collection("service")]
public class LanguageServiceTests(ServiceFixture service, FusekiFixture _)
{
    /// <summary>
    /// A directive is $word$ or $word[arg]$. So "$include[header.template]$" includes another page,
    /// and "$if[IsAdmin]$ ... $endif$" is a block guarded by IsAdmin, with else as its alternative.
    /// </summary>
    const string Dialect = """
        schema: 1
        id: tpl-pages
        name: Template pages
        version: 1
        extensions: [.template]
        template:
          directive: '\$(?<word>[A-Za-z_]+)(?:\[(?<arg>[^\]]*)\])?\$'
          include: [include]
          blocks:
            - {open: if, close: endif, else: [else], guard: true}
        """;

    /// A project whose folder web/ (a program, in C#) holds two pages of the dialect and the extra files given.
    async Task<string> PagesProjectAsync(params (string Name, string Text)[] extra)
    {
        var (_, path) = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, "web"));
            // index includes header, guards a button behind IsAdmin and defines a script function,
            // save. header holds a link that calls logout. The try test expects exactly these: 2
            // controls, 1 guarded control, 1 function and 1 resolved include.
            File.WriteAllText(Path.Combine(p, "web", "index.template"),
                "<html><body>\n$include[header.template]$\n$if[IsAdmin]$\n<button onclick=\"save()\">Save</button>\n$endif$\n<script>function save() { post('/save'); }</script>\n</body></html>\n");
            File.WriteAllText(Path.Combine(p, "web", "header.template"), "<h1>Title</h1>\n<a href=\"javascript:logout()\">Out</a>\n");
            // Extra file names use '/', which is mapped to the platform's separator. Each extra
            // file lands relative to the project root.
            foreach (var (name, text) in extra) File.WriteAllText(Path.Combine(p, name.Replace('/', Path.DirectorySeparatorChar)), text);
        });
        // web/ starts out with C# alone, so the dialect only reaches the pages once it is applied
        // and named for the folder.
        await Post("codegraph/languages", new { projectPath = path, folderPath = Path.Combine(path, "web"), languages = new[] { "csharp" } });
        return path;
    }

    /// <summary>
    /// Like the codegraph helpers, but for any route under /api/, which the library routes need.
    /// </summary>
    async Task<JsonElement> Post(string route, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await service.Http.PostAsJsonAsync("/api/" + route, body);
        Assert.True(expected == response.StatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    async Task<JsonElement> Get(string route)
    {
        var response = await service.Http.GetAsync("/api/" + route);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Escapes a path for use as a query value.
    /// </summary>
    static string Q(string path) => Uri.EscapeDataString(path);

    /// <summary>
    /// Reads the project's file of language assignments. File.ReadAllText throws if the file is
    /// absent.
    /// </summary>
    static string Languages(string path) => File.ReadAllText(Path.Combine(path, ".development.yml"));

    [Fact]
    public async Task ADialectIsTriedProposedAppliedAnalysedUndoneExportedAndImported()
    {
        var path = await PagesProjectAsync();

        // Trying a definition only previews it: no .mde-languages folder is written.
        var preview = await Post("codegraph/languages/try", new { projectPath = path, definition = Dialect });
        Assert.True(preview.GetProperty("accepted").GetBoolean(), preview.ToString());
        var pages = preview.GetProperty("pages");
        Assert.Equal((2, 1, 1, 1), (pages.GetProperty("controls").GetInt32(), pages.GetProperty("guardedControls").GetInt32(),
            pages.GetProperty("functions").GetInt32(), pages.GetProperty("includesResolved").GetInt32()));
        Assert.False(Directory.Exists(Path.Combine(path, ".mde-languages")));

        // One check per page in the preview's sample, each marked as seen. The two pages give two
        // checks, and with those the proposal is accepted.
        var checks = preview.GetProperty("sample").EnumerateArray().Select(s => new { path = s.GetProperty("path").GetString(), ok = true, note = "as in the page" }).ToList();
        Assert.Equal(2, checks.Count);
        await Post("codegraph/languages/propose", new { projectPath = path, definition = Dialect, problem = "The pages are not in the graph.", sampleChecks = checks });
        var proposal = (await Get($"codegraph/languages/proposals?projectPath={Q(path)}")).EnumerateArray().Single();
        // Applying writes the definition under .mde-languages, names it in .development.yml and
        // clears the proposal.
        var applied = await Post("codegraph/languages/proposals/apply", new { projectPath = path, proposalId = proposal.GetProperty("id").GetString() });
        Assert.Equal("tpl-pages", applied.GetProperty("languageId").GetString());
        Assert.True(File.Exists(Path.Combine(path, ".mde-languages", "tpl-pages", "language.yml")));
        Assert.Contains("tpl-pages", Languages(path));
        Assert.Empty((await Get($"codegraph/languages/proposals?projectPath={Q(path)}")).EnumerateArray());

        // After the analysis the button is found as a control of the dialect, carrying the guard
        // of the block around it.
        await Post("codegraph/analyze", new { projectPath = path, folderPath = Path.Combine(path, "web") });
        var button = (await Get($"codegraph/symbols/resolve?projectPath={Q(path)}&q=button")).EnumerateArray().Single();
        Assert.Equal(("tpl-pages", "control", "IsAdmin"), (button.GetProperty("language").GetString(), button.GetProperty("kind").GetString(), button.GetProperty("guard").GetString()));

        var zips = Directory.CreateTempSubdirectory("mde-zips").FullName;
        var zip = (await Post("codegraph/language-packages/export", new { projectPath = path, id = "tpl-pages", destinationFolder = zips })).GetProperty("zipPath").GetString()!;
        Assert.True(File.Exists(zip));

        // Undo takes out both the folder and the name, but the exported zip stays for the import
        // below.
        await Post("codegraph/languages/undo", new { projectPath = path, languageId = "tpl-pages" });
        Assert.False(Directory.Exists(Path.Combine(path, ".mde-languages", "tpl-pages")));
        Assert.DoesNotContain("tpl-pages", Languages(path));

        var imported = await Post("codegraph/language-packages/import", new { projectPath = path, sourcePath = zip });
        Assert.Equal((1, ".mde-languages/tpl-pages"), (imported.GetProperty("version").GetInt32(), imported.GetProperty("folder").GetString()));
        // The definition comes back exactly as written, apart from its final newlines.
        Assert.Equal(Dialect, File.ReadAllText(Path.Combine(path, ".mde-languages", "tpl-pages", "language.yml")).TrimEnd('\n'));
        // A second import of the same package is refused with 409, because the language is already
        // in the project.
        await Post("codegraph/language-packages/import", new { projectPath = path, sourcePath = zip }, HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task DefinitionsAndProposalsThatDoNotHoldAreRefusedWithTheirReason()
    {
        // broken.template includes two pages that do not exist, and notes.txt has no directives.
        var path = await PagesProjectAsync(("web/broken.template", "$include[gone.template]$\n$include[lost.template]$\n"), ("web/notes.txt", "Only words.\n"));

        // An unknown top-level key is refused with 422, and the error names it.
        var invalid = await Post("codegraph/languages/try", new { projectPath = path, definition = Dialect + "\ncolour: red\n" }, (HttpStatusCode)422);
        Assert.Contains("colour", invalid.GetProperty("error").GetString());

        // With the broken page present, the try is not accepted, and its one reason contains "1 of
        // 3".
        var preview = await Post("codegraph/languages/try", new { projectPath = path, definition = Dialect });
        Assert.False(preview.GetProperty("accepted").GetBoolean());
        Assert.Contains("1 of 3", Assert.Single(preview.GetProperty("rejectReasons").EnumerateArray()).GetString());
        // Matching .txt instead reaches only notes.txt, where no directive is found.
        var empty = await Post("codegraph/languages/try", new { projectPath = path, definition = Dialect.Replace(".template", ".txt") });
        Assert.Contains("finds nothing", Assert.Single(empty.GetProperty("rejectReasons").EnumerateArray()).GetString());
        // A proposal with no sample checks is refused.
        await Post("codegraph/languages/propose", new { projectPath = path, definition = Dialect, problem = "Pages.", sampleChecks = Array.Empty<object>() }, (HttpStatusCode)422);

        // Without the broken page the definition holds, so the next refusal comes only from
        // header.template going unchecked.
        File.Delete(Path.Combine(path, "web", "broken.template"));
        var missing = await Post("codegraph/languages/propose", new { projectPath = path, definition = Dialect, problem = "Pages.",
            sampleChecks = new[] { new { path = "web/index.template", ok = true, note = "seen" } } }, (HttpStatusCode)422);
        Assert.Contains("web/header.template", missing.GetProperty("error").GetString());
        // Undoing a language that was never applied is refused.
        await Post("codegraph/languages/undo", new { projectPath = path, languageId = "tpl-pages" }, (HttpStatusCode)422);
    }

    [Fact]
    public async Task TheLibraryTakesAPackageToAProjectAndBack()
    {
        // A package folder holding the definition, with its id renamed lib-pages, and one skill.
        var package = Path.Combine(Directory.CreateTempSubdirectory("mde-package").FullName, "lib-pages");
        Directory.CreateDirectory(Path.Combine(package, "skills", "lib-pages-read"));
        File.WriteAllText(Path.Combine(package, "language.yml"), Dialect.Replace("tpl-pages", "lib-pages"));
        File.WriteAllText(Path.Combine(package, "skills", "lib-pages-read", "SKILL.md"), "---\nname: lib-pages-read\ndescription: Reads the pages.\n---\nOpen the pages.\n");
        // The import reports the names of the package's skills.
        var imported = await Post("language-library/import", new { sourcePath = package });
        Assert.Equal(["lib-pages-read"], imported.GetProperty("skills").EnumerateArray().Select(s => s.GetString()));
        Assert.Contains((await Get("language-library")).GetProperty("packages").EnumerateArray(), p => p.GetProperty("id").GetString() == "lib-pages");

        var path = await PagesProjectAsync();
        Directory.CreateDirectory(Path.Combine(path, ".claude", "skills"));
        var skill = Path.Combine(path, ".claude", "skills", "mde-lang-lib-pages-read", "SKILL.md");
        // Activation copies the skill under a name prefixed mde-lang- and marks it with origin:
        // mde-language.
        await Post("language-library/activate", new { projectPath = path, id = "lib-pages" });
        Assert.Contains("origin: mde-language", File.ReadAllText(skill));
        await Post("codegraph/languages", new { projectPath = path, folderPath = Path.Combine(path, "web"), languages = new[] { "lib-pages" } });
        // The project's view shows the package as active, at version 1, and used by web.
        var entry = (await Get($"language-library/project?projectPath={Q(path)}")).GetProperty("packages").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "lib-pages");
        Assert.Equal((true, 1, "web"), (entry.GetProperty("active").GetBoolean(), entry.GetProperty("projectVersion").GetInt32(), entry.GetProperty("usedBy")[0].GetString()));

        // A package that a program folder still names stays.
        Assert.Contains("web", (await Post("language-library/deactivate", new { projectPath = path, id = "lib-pages" }, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        // Once web no longer names the package, deactivating it removes the language folder and
        // the copied skill.
        await Post("codegraph/languages", new { projectPath = path, folderPath = Path.Combine(path, "web"), languages = Array.Empty<string>() });
        await Post("language-library/deactivate", new { projectPath = path, id = "lib-pages" });
        Assert.False(Directory.Exists(Path.Combine(path, ".mde-languages", "lib-pages")));
        Assert.False(File.Exists(skill));

        // The package then leaves the library too, with no project using it.
        Assert.True((await Post("language-library/remove", new { id = "lib-pages" })).GetProperty("removed").GetBoolean());
        Assert.DoesNotContain((await Get("language-library")).GetProperty("packages").EnumerateArray(), p => p.GetProperty("id").GetString() == "lib-pages");
    }
}
