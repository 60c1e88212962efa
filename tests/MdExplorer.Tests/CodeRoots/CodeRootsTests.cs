/*
 * Drives the service's code-root endpoints over HTTP against temporary folders. It links a plain
 * folder and a git clone, resolves "@alias" paths, saves encoding rules, runs file operations
 * guarded by stamps, reviews and undoes an agent's write, and waits for the automatic commit of
 * .development.yml. Send and Ok wrap each request, Folder builds the file trees, and each test
 * starts from a new project of the shared service fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Services.Git;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeRoots;

/// The running service's code roots (roots, program marks, changes, reminder): code roots on this disk, their files and the review
/// of an agent's edits, and the commit of the .development.yml the service writes.
[Collection("service")]
public class CodeRootsTests(ServiceFixture service)
{
    /// <summary>
    /// One git runner is shared by all tests. It sets up clones and reads the project's history.
    /// </summary>
    static readonly NativeGitRunner Git = new();

    /// <summary>
    /// Sends a GET when body is null and a POST with a JSON body otherwise. An empty reply becomes
    /// a default JsonElement, and a parsed reply is cloned so it does not depend on its
    /// JsonDocument.
    /// </summary>
    internal static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient http, string route, object? body = null)
    {
        var response = body == null ? await http.GetAsync(route) : await http.PostAsJsonAsync(route, body);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    async Task<JsonElement> Ok(string route, object? body = null)
    {
        var (status, json) = await Send(service.Http, route, body);
        // The message carries the route, the status and the body, so a failure shows what the
        // service answered.
        Assert.True(status == HttpStatusCode.OK, $"{route}: {status} {json}");
        return json;
    }

    static string Folder(string name, params (string File, string Text)[] files)
    {
        // Each call creates a new temp folder whose name starts with name, and nothing here
        // deletes it.
        var root = Directory.CreateTempSubdirectory(name).FullName;
        foreach (var (file, text) in files)
        {
            // Parent folders are created first, so nested paths such as "lib/b.cs" can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), text);
        }
        return root;
    }

    [Fact]
    public async Task LinksListsResolvesAndUnlinksRoots()
    {
        var (_, project) = await service.NewProjectAsync();
        var plain = Folder("mde-plain", ("a.cbl", "x"));
        var clone = Folder("mde-clone", ("lib/b.cs", "class B {}"));
        // The clone gets an origin remote, so linking a subfolder of it can report the repository
        // URL and the subpath.
        await Git.RunAsync(clone, ["init", "-q"]);
        await Git.RunAsync(clone, ["remote", "add", "origin", "git@example.org:team/lib.git"]);

        await Ok("/api/coderoots/link", new { projectPath = project, alias = "plain", localPath = plain });
        // Linking the "lib" folder inside the clone gives subpath "lib" and the remote's URL.
        var lib = await Ok("/api/coderoots/link", new { projectPath = project, alias = "lib", localPath = Path.Combine(clone, "lib") });
        Assert.Equal(("Ok", "lib", "git@example.org:team/lib.git"),
            (lib.GetProperty("status").GetString(), lib.GetProperty("subpath").GetString(), lib.GetProperty("repository").GetString()));

        var list = await Ok($"/api/coderoots?projectPath={project}");
        // Roots come back in the order they were linked.
        Assert.Equal(["plain", "lib"], list.EnumerateArray().Select(r => r.GetProperty("alias").GetString()));
        var resolved = await Ok($"/api/coderoots/resolve?projectPath={project}&path=@lib/b.cs");
        Assert.Equal(Path.Combine(clone, "lib", "b.cs"), resolved.GetProperty("absolutePath").GetString());

        // "CBL, cpy" is one string with a comma in it. The result below shows it split, lowercased
        // and given leading dots: ".cbl" and ".cpy".
        var encodings = await Ok("/api/coderoots/encodings", new
        {
            projectPath = project, alias = "plain", rules = new[] { new { extensions = new[] { "CBL, cpy" }, encoding = "ibm850" } }
        });
        Assert.Equal([".cbl", ".cpy"], encodings.GetProperty("encodings")[0].GetProperty("extensions").EnumerateArray().Select(e => e.GetString()));
        // The rules are written into the project's .development.yml.
        Assert.Contains("ibm850", File.ReadAllText(Path.Combine(project, ".development.yml")));

        var marked = await Ok("/api/coderoots/program", new { projectPath = project, folder = "@plain/", marked = false });
        Assert.Empty(marked.GetProperty("tags").EnumerateArray());
        var changes = await Ok($"/api/coderoots/changes?projectPath={project}&alias=lib");
        // "??" is the git status of the untracked b.cs, and its path is relative to the linked
        // subfolder, not to the clone.
        Assert.Equal(("??", "b.cs"), (changes.GetProperty("files")[0].GetProperty("status").GetString(), changes.GetProperty("files")[0].GetProperty("path").GetString()));

        await Ok("/api/coderoots/unlink", new { projectPath = project, alias = "plain" });
        // After the unlink, the reminder lists the removed root as Unlinked until it is dismissed.
        var reminder = await Ok($"/api/coderoots/reminder?projectPath={project}");
        Assert.Equal("Unlinked", Assert.Single(reminder.EnumerateArray()).GetProperty("status").GetString());
        await Ok("/api/coderoots/reminder/dismiss", new { projectPath = project, aliases = new[] { "plain" } });
        Assert.Empty((await Ok($"/api/coderoots/reminder?projectPath={project}")).EnumerateArray());

        // Linking a folder that does not exist is refused with 400.
        var (status, _) = await Send(service.Http, "/api/coderoots/link", new { projectPath = project, alias = "gone", localPath = plain + "-missing" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task OperatesOnFilesAndUndoesAnAgentsEdit()
    {
        var (_, project) = await service.NewProjectAsync();
        var code = Folder("mde-code", ("src/a.txt", "one\ntwo\n"));
        await Ok("/api/coderoots/link", new { projectPath = project, alias = "code", localPath = code });

        var browse = await Ok($"/api/coderoots/browse?projectPath={project}&path=@code/src");
        Assert.Equal("@code/src/a.txt", browse[0].GetProperty("path").GetString());
        var read = await Ok("/api/coderoots/files", new { projectPath = project, op = "read", path = "@code/src/a.txt" });
        // The stamp from a read must be sent back with a write.
        var stamp = read.GetProperty("stamp").GetString();
        await Ok("/api/coderoots/files", new { projectPath = project, op = "write", path = "@code/src/a.txt", text = "one\n2\n", stamp });
        // Reusing the same stamp after the first write fails with code "changed", because the file
        // no longer matches that stamp.
        var (stale, body) = await Send(service.Http, "/api/coderoots/files", new { projectPath = project, op = "write", path = "@code/src/a.txt", text = "x", stamp });
        Assert.Equal((HttpStatusCode.BadRequest, "changed"), (stale, body.GetProperty("code").GetString()));
        // "^2" matches the line "2" written just above.
        var grep = await Ok("/api/coderoots/files", new { projectPath = project, op = "grep", path = "@code", pattern = "^2" });
        Assert.Equal("@code/src/a.txt", grep.GetProperty("hits")[0].GetProperty("path").GetString());
        await Ok("/api/coderoots/files", new { projectPath = project, op = "move", path = "@code/src/a.txt", to = "@code/b.txt" });
        Assert.True(File.Exists(Path.Combine(code, "b.txt")));

        // An agent's write through the review gate is listed, and undo puts the text back.
        stamp = (await Ok("/api/coderoots/files", new { projectPath = project, op = "read", path = "@code/b.txt" })).GetProperty("stamp").GetString();
        // With review = true the write goes through the review gate. It adds the single line
        // "agent", which the review reports as one added line.
        await Ok("/api/coderoots/files", new { projectPath = project, op = "write", path = "@code/b.txt", text = "one\nagent\n2\n", stamp, review = true });
        var review = await Ok($"/api/coderoots/review?projectPath={project}");
        Assert.Equal(("@code/b.txt", "modified", 1), (review[0].GetProperty("logicalPath").GetString(),
            review[0].GetProperty("status").GetString(), review[0].GetProperty("added").GetInt32()));
        // Undo names the file by alias and root-relative path, and puts back the text from before
        // the reviewed write.
        await Ok("/api/coderoots/review/undo", new { projectPath = project, alias = "code", path = "b.txt" });
        Assert.Equal("one\n2\n", File.ReadAllText(Path.Combine(code, "b.txt")));
        Assert.Empty((await Ok($"/api/coderoots/review?projectPath={project}")).EnumerateArray());
    }

    [Fact]
    public async Task CommitsTheDevelopmentConfigItWrites()
    {
        // git: true gives the project a repository, and the user identity set below lets commits
        // succeed in it.
        var (_, project) = await service.NewProjectAsync(git: true);
        await Git.RunAsync(project, ["config", "user.email", "tester@example.org"]);
        await Git.RunAsync(project, ["config", "user.name", "Tester"]);
        await Ok("/api/coderoots/link", new { projectPath = project, alias = "tools", localPath = Folder("mde-tools") });

        GitResult log = null!;
        // The commit runs in the background, so the log of .development.yml is polled up to 100
        // times with 200 ms waits, about 20 seconds.
        for (var i = 0; i < 100; i++)
        {
            log = await Git.RunAsync(project, ["log", "--format=%s", "-1", "--", ".development.yml"]);
            if (log.Stdout.Length > 0) break;
            await Task.Delay(200);
        }
        Assert.StartsWith(MdeAutoCommit.MessagePrefix, log.Stdout);
        // An empty porcelain status shows the commit left nothing uncommitted.
        Assert.Empty((await Git.RunAsync(project, ["status", "--porcelain"])).Stdout);
    }
}
