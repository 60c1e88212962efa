/*
 * Drives the service's Redmine endpoints and the MCP redmine tools against a real Redmine, started
 * once by a shell script whose URL and API key are read from its output. IssueWithImageAsync sets
 * up the shared scenario: a project configured for Redmine, an issue created through the service,
 * and a PNG uploaded and attached directly through Redmine's REST API. It returns the ids the
 * tests check against. The tests then cover settings, connection checks, search, read, update and
 * attachment download, the refusals when Redmine is off or not set up for writes, and the same
 * reads through the MCP executable.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Tests.Redmine;

/// Redmine and the MCP redmine_* tools through the running service, against Debian's Redmine started
/// by tests/redmine/start-redmine.sh (its project "mde-test" and the API key of its user "mde").
[Collection("service")]
public class RedmineTests(ServiceFixture service)
{
    /// <summary>
    /// Lazy, so the script runs once, on first use, and every test in the run shares the same
    /// server.
    /// </summary>
    static readonly Lazy<(string Url, string Key)> Server = new(StartServer);

    // A 1x1 PNG: the attachment put on the issue in Redmine.
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    /// <summary>
    /// Runs the script, waits for it, and takes the REDMINE_URL= and REDMINE_API_KEY= lines from
    /// its standard output. Each must appear exactly once, or Single throws.
    /// </summary>
    static (string Url, string Key) StartServer()
    {
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(ServiceFixture.RepoRoot, "tests", "redmine", "start-redmine.sh"));
        using var process = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the script.
        var error = process.StandardError.ReadToEndAsync();
        var lines = process.StandardOutput.ReadToEnd().Split('\n');
        process.WaitForExit();
        // A nonzero exit fails the test, with the script's stderr in the message.
        Assert.True(process.ExitCode == 0, "start-redmine.sh: " + error.Result);
        // Splits at the first '=' only, so a value that contains '=' stays whole.
        string Value(string name) => lines.Single(l => l.StartsWith(name + "=")).Split('=', 2)[1].Trim();
        return (Value("REDMINE_URL"), Value("REDMINE_API_KEY"));
    }

    /// <summary>
    /// Fails with the status code and body when the response is not a success, and otherwise parses
    /// the body as JSON.
    /// </summary>
    async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    /// A project set up for Redmine and an issue made through the service, with an image attached in Redmine.
    async Task<(Guid Id, string Path, int Issue, string Subject, int Attachment)> IssueWithImageAsync()
    {
        var (url, key) = Server.Value;
        // Settings are put with Redmine project mde-test listed and markdown formatting chosen,
        // which the create below requires.
        var project = await service.NewProjectAsync();
        (await service.Http.PutAsJsonAsync($"/api/redmine/settings/{project.Id}",
            new { enabled = true, baseUrl = url, projects = new[] { "mde-test" }, textFormatting = "markdown", apiKey = key })).EnsureSuccessStatusCode();
        // The random suffix makes the subject unique, so a search can find this issue among others
        // on the shared server.
        var subject = "Login fails " + Guid.NewGuid().ToString("N");
        var created = await Json(await service.Http.PostAsJsonAsync("/api/redmine/issue",
            new { projectId = project.Id, change = new { project = "mde-test", tracker = "Bug", subject, description = "Steps: *log in*." } }));
        var issue = created.GetProperty("issue").GetProperty("id").GetInt32();

        // Attaching takes two steps against Redmine itself: upload the bytes to get a token, then
        // put that token on the issue.
        using var redmine = new HttpClient { BaseAddress = new Uri(url) };
        redmine.DefaultRequestHeaders.Add("X-Redmine-API-Key", key);
        var content = new ByteArrayContent(Png);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var token = (await Json(await redmine.PostAsync("/uploads.json?filename=shot.png", content))).GetProperty("upload").GetProperty("token").GetString();
        // Sent with its length: thin, Redmine's server here, does not read a chunked body.
        var attach = JsonSerializer.Serialize(new { issue = new { uploads = new[] { new { token, filename = "shot.png", content_type = "image/png" } } } });
        (await redmine.PutAsync($"/issues/{issue}.json", new StringContent(attach, System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        // The attachment id is read back through the service, which also shows that the service
        // sees the new attachment.
        var detail = await Json(await service.Http.GetAsync($"/api/redmine/issue/{issue}?projectId={project.Id}"));
        var attachment = detail.GetProperty("issue").GetProperty("attachments")[0].GetProperty("id").GetInt32();
        return (project.Id, project.Path, issue, subject, attachment);
    }

    [Fact]
    public async Task SettingsConnectionIssuesAndAttachmentsThroughTheService()
    {
        var (project, path, issue, subject, attachment) = await IssueWithImageAsync();
        var settings = await Json(await service.Http.GetAsync($"/api/redmine/settings/{project}"));
        Assert.True(settings.GetProperty("hasKey").GetBoolean());
        // The settings are written into the project's .development.yml under a redmine key.
        Assert.Contains("redmine:", File.ReadAllText(Path.Combine(path, ".development.yml")));

        // An explicit wrong key makes the connection test report failure. Without apiKey, the
        // stored key is used and logs in as mde.
        var wrong = await Json(await service.Http.PostAsJsonAsync("/api/redmine/test-connection", new { projectId = project, apiKey = "not-the-key" }));
        Assert.False(wrong.GetProperty("success").GetBoolean());
        var right = await Json(await service.Http.PostAsJsonAsync("/api/redmine/test-connection", new { projectId = project }));
        Assert.Equal("mde", right.GetProperty("user").GetProperty("login").GetString());

        var options = await Json(await service.Http.GetAsync($"/api/redmine/project-options?projectId={project}&project=mde-test"));
        Assert.True(options.GetProperty("writable").GetBoolean());
        Assert.Contains("Bug", options.GetProperty("options").GetProperty("trackers").EnumerateArray().Select(t => t.GetProperty("name").GetString()));

        // Debian 12's Redmine (5.0) has no "any_searchable" filter (5.1 has it) and answers every open issue.
        var found = await Json(await service.Http.GetAsync($"/api/redmine/issues?projectId={project}&text={subject.Split(' ')[^1]}"));
        // The search text is the subject's random suffix. Only membership is asserted, since the
        // server may also return other issues.
        Assert.Contains(issue, found.GetProperty("issues").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()));

        var read = (await Json(await service.Http.GetAsync($"/api/redmine/issue/{issue}?projectId={project}"))).GetProperty("issue");
        Assert.Equal(subject, read.GetProperty("subject").GetString());
        Assert.Contains("In Progress", read.GetProperty("allowedStatuses").EnumerateArray().Select(s => s.GetProperty("name").GetString()));

        // One update both adds a note and changes the status; the answer shows the new status and
        // the note in the journals.
        var updated = (await Json(await service.Http.PutAsJsonAsync($"/api/redmine/issue/{issue}",
            new { projectId = project, change = new { notes = "Reproduced.", status = "In Progress" } }))).GetProperty("issue");
        Assert.Equal("In Progress", updated.GetProperty("status").GetProperty("name").GetString());
        Assert.Contains("Reproduced.", updated.GetProperty("journals").EnumerateArray().Select(j => j.GetProperty("notes").GetString()));

        // The download saves the file in the project under
        // .md/redmine-attachments/<issue>/<attachmentId>_<filename>, and its bytes must equal the
        // uploaded PNG.
        var saved = await Json(await service.Http.PostAsJsonAsync($"/api/redmine/issue/{issue}/attachment/{attachment}/download", new { projectId = project }));
        Assert.Equal($".md/redmine-attachments/{issue}/{attachment}_shot.png", saved.GetProperty("relativePath").GetString());
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(path, ".md", "redmine-attachments", issue.ToString(), $"{attachment}_shot.png")));
    }

    [Fact]
    public async Task RefusesWritesTheProjectDoesNotAllow()
    {
        var (url, key) = Server.Value;
        var project = await service.NewProjectAsync();
        // html is rejected as a text format with status 400.
        var badFormat = await service.Http.PutAsJsonAsync($"/api/redmine/settings/{project.Id}", new { enabled = true, baseUrl = url, textFormatting = "html" });
        Assert.Equal(400, (int)badFormat.StatusCode);

        // Off: nothing reaches Redmine.
        var off = await service.Http.GetAsync($"/api/redmine/issues?projectId={project.Id}");
        Assert.Contains("Redmine is off", await off.Content.ReadAsStringAsync());

        // On, without a text format and with no Redmine project listed: text and writes are refused.
        (await service.Http.PutAsJsonAsync($"/api/redmine/settings/{project.Id}", new { enabled = true, baseUrl = url, apiKey = key })).EnsureSuccessStatusCode();
        // A description needs a chosen text format, so this create is refused.
        var noFormat = await service.Http.PostAsJsonAsync("/api/redmine/issue", new { projectId = project.Id, change = new { project = "mde-test", subject = "x", description = "y" } });
        Assert.Contains("choose the server's formatting", await noFormat.Content.ReadAsStringAsync());
        // Without a description no format is needed, yet the create is still refused because no
        // Redmine project is listed in the settings.
        var notListed = await service.Http.PostAsJsonAsync("/api/redmine/issue", new { projectId = project.Id, change = new { project = "mde-test", subject = "x" } });
        Assert.Contains("Nothing was sent to Redmine", await notListed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task McpToolsSearchReadAndDownloadAnImage()
    {
        var (_, path, issue, subject, attachment) = await IssueWithImageAsync();
        var name = Path.GetFileName(path);
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0", "mcp", "MdExplorer.Mcp"),
            Arguments = ["--groups", "redmine"],
            EnvironmentVariables = new Dictionary<string, string?> { ["MDEXPLORER_PORT"] = new Uri(service.BaseUrl).Port.ToString() },
        }));
        // Takes the first block, because results here may carry more than one.
        string Text(CallToolResult result) => Assert.IsType<TextContentBlock>(result.Content[0]).Text;

        Assert.Contains(subject, Text(await client.CallToolAsync("redmine_search_issues", new Dictionary<string, object?> { ["project"] = name, ["text"] = subject })));
        Assert.Contains("shot.png", Text(await client.CallToolAsync("redmine_get_issue", new Dictionary<string, object?> { ["project"] = name, ["issueId"] = issue })));
        var download = await client.CallToolAsync("redmine_download_attachment",
            new Dictionary<string, object?> { ["project"] = name, ["issueId"] = issue, ["attachmentId"] = attachment });
        // The download answer carries the image as its second content block, decoded to the same
        // bytes that were uploaded.
        var image = Assert.IsType<ImageContentBlock>(download.Content[1]);
        Assert.Equal("image/png", image.MimeType);
        Assert.Equal(Png, image.DecodedData.ToArray());
    }
}
