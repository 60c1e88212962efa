/*
 * Builds template repositories with TemplateRepo and drives /api/MdProjects on the shared service
 * to create, extend, update and refuse projects. The constructor writes a .gitconfig with a user
 * identity into the fixture's data home for each test instance. PostAsync checks the expected
 * status, using the answer as the failure message, and returns the JSON. Demo builds a 1.0.0
 * project template with a theory mapping, changelog, README and .development.yml; NewFolder names
 * a folder that does not yet exist inside a fresh temporary directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Templates;

/// api/MdProjects makes a project from a template repository, adds a method and the theory,
/// applies the template's new versions and turns the agent city on.
[Collection("service")]
public class ProjectTemplateTests
{
    readonly ServiceFixture _service;

    public ProjectTemplateTests(ServiceFixture service)
    {
        _service = service;
        // The commits MDE makes carry the identity of the user the service runs for.
        File.WriteAllText(Path.Combine(service.DataHome, ".gitconfig"), "[user]\n\tname = Test\n\temail = test@localhost\n");
    }

    /// <summary>
    /// The manifest's theory section maps the English theory folder to docs/theory in the project;
    /// posting to template/theory copies it there.
    /// </summary>
    static TemplateRepo Demo() => new(new()
    {
        [".mde-template/demo/mde-template.yml"] = TemplateRepo.Manifest("demo", "project", "1.0.0",
            "theory:\n  en:\n    from: .mde-template/demo/theory\n    to: docs/theory"),
        [".mde-template/demo/CHANGELOG.md"] = "## 1.0.0 — 2026-01-01\n- first\n",
        [".mde-template/demo/theory/intro.md"] = "# Intro\n",
        ["README.md"] = "# version one\n",
        [".development.yml"] = "folders:\n- path: docs\n",
    });

    /// <summary>
    /// The last folder of the returned path does not exist yet; the new project's bare origin is
    /// expected beside it at the same path plus .origin.git.
    /// </summary>
    static string NewFolder() => Path.Combine(Directory.CreateTempSubdirectory("mde-new").FullName, "project");

    async Task<JsonElement> PostAsync(string route, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _service.Http.PostAsJsonAsync("/api/MdProjects/" + route, body);
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Comparing inside Assert.True makes the answer body the failure message, so a wrong
        // status shows the service's error.
        Assert.True(expected == response.StatusCode, answer.ToString());
        return answer;
    }

    [Fact]
    public async Task CreatesAProjectWithAMethodAndTheTheory()
    {
        var template = Demo();
        // A method template declares seeds, files copied to fixed project paths: here the
        // checklist goes to docs/checklist.md.
        var method = new TemplateRepo(new()
        {
            [".mde-template/review/mde-template.yml"] = TemplateRepo.Manifest("review", "method", "1.0.0",
                "seeds:\n  - from: .mde-template/review/checklist.md\n    to: docs/checklist.md"),
            [".mde-template/review/checklist.md"] = "# Checklist\n",
        });
        var path = NewFolder();

        var created = await PostAsync("template", new { path, templateUrl = template.Path });
        Assert.Equal("demo", created.GetProperty("outcome").GetProperty("id").GetString());
        Assert.Equal("# version one\n", File.ReadAllText(Path.Combine(path, "README.md")));
        Assert.Contains("- id: demo", File.ReadAllText(Path.Combine(path, ".development.yml")));
        // Creation adds a remote named template-demo that points at the template path, and the
        // first commit subject is read from main in the new bare origin.
        Assert.Equal(template.Path, TemplateRepo.Run(path, "remote", "get-url", "template-demo").Trim());
        Assert.Contains("Project created from the template", TemplateRepo.Run(path + ".origin.git", "log", "--format=%s", "main"));
        var listed = await _service.Http.GetFromJsonAsync<JsonElement>("/api/MdProjects");
        Assert.Contains(listed.EnumerateArray(), p => p.GetProperty("path").GetString() == path);

        await PostAsync("template/method", new { path, templateUrl = method.Path });
        Assert.Equal("# Checklist\n", File.ReadAllText(Path.Combine(path, "docs", "checklist.md")));

        await PostAsync("template/theory", new { path, id = "demo" });
        Assert.Equal("# Intro\n", File.ReadAllText(Path.Combine(path, "docs", "theory", "intro.md")));
        // An empty porcelain status shows that the method and theory steps committed every change
        // they made.
        Assert.Empty(TemplateRepo.Run(path, "status", "--porcelain"));
    }

    [Fact]
    public async Task AppliesTheTemplatesNewVersionAndTurnsTheAgentCityOn()
    {
        var template = Demo();
        var path = NewFolder();
        await PostAsync("template", new { path, templateUrl = template.Path });
        // Commits version 1.1.0 to the template after the project was made from 1.0.0. It changes
        // the README and adds a src folder to .development.yml, so the project has a newer version
        // to find.
        template.Commit(new()
        {
            [".mde-template/demo/mde-template.yml"] = TemplateRepo.Manifest("demo", "project", "1.1.0"),
            [".mde-template/demo/CHANGELOG.md"] = "## 1.1.0 — 2026-02-01\n- a new README\n\n## 1.0.0 — 2026-01-01\n- first\n",
            ["README.md"] = "# version two\n",
            [".development.yml"] = "folders:\n- path: docs\n- path: src\n",
        }, "1.1.0");

        var updates = await PostAsync("template/updates", new { path });
        var demo = updates.EnumerateArray().Single(u => u.GetProperty("id").GetString() == "demo");
        Assert.Equal("1.1.0", demo.GetProperty("available").GetString());
        // The first entry's first line is the 1.1.0 note, so changelog entries come back newest
        // first.
        Assert.Equal("- a new README", demo.GetProperty("entries")[0].GetProperty("lines")[0].GetString());

        var applied = await PostAsync("template/update", new { path, id = "demo" });
        Assert.Equal("1.1.0", applied.GetProperty("to").GetString());
        Assert.Equal("# version two\n", File.ReadAllText(Path.Combine(path, "README.md")));
        // The template's .development.yml and the project's rows both changed it: merged key by key.
        var config = File.ReadAllText(Path.Combine(path, ".development.yml"));
        Assert.Contains("- path: src", config);
        // The merged file must keep the src folder from the template and record the new version.
        Assert.Contains("version: 1.1.0", config);

        // Turning the city on writes the agent-city files and sets enabled to true in
        // .development.yml; an identical second call must be refused with 400.
        await PostAsync("agent-city", new { path, language = "None" });
        Assert.Contains("| City owner |", File.ReadAllText(Path.Combine(path, "agent-city", "responsibilities.md")));
        Assert.True(File.Exists(Path.Combine(path, "agent-city", "workflows", "hello.workflow.md")));
        Assert.Contains("enabled: true", File.ReadAllText(Path.Combine(path, ".development.yml")));
        await PostAsync("agent-city", new { path, language = "None" }, HttpStatusCode.BadRequest);

        // A folder registered with the harness "agentcity" gets the city at once.
        var plain = Directory.CreateTempSubdirectory("mde-city").FullName;
        // The empty route posts to /api/MdProjects itself, registering an existing folder instead
        // of creating one from a template.
        await PostAsync("", new { path = plain, harness = "agentcity" });
        Assert.True(File.Exists(Path.Combine(plain, "agent-city", "responsibilities.md")));
    }

    [Fact]
    public async Task RefusesARepositoryWithoutManifest()
    {
        var plain = new TemplateRepo(new() { ["README.md"] = "# not a template\n" });
        var path = NewFolder();
        // A repository without an .mde-template manifest is refused with 400, and neither the
        // project folder nor its .origin.git sibling may be left behind.
        var refused = await PostAsync("template", new { path, templateUrl = plain.Path }, HttpStatusCode.BadRequest);
        Assert.Contains("not an MdExplorer template", refused.GetProperty("error").GetString());
        Assert.False(Directory.Exists(path));
        Assert.False(Directory.Exists(path + ".origin.git"));
    }
}
