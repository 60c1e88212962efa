using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace MdExplorer.Mcp;

/// <summary>
/// What every tool class shares: the "MdExplorer" HTTP client, a project's folder and id by its name
/// (from the service's projects list) and the log of each call. The log goes to stderr: stdout is
/// the JSON-RPC channel of the MCP client.
/// </summary>
public abstract class McpToolsBase
{
    /// <summary>Attachments above this size come back as a path only, not as an image.</summary>
    const long MaxImageBytes = 5 * 1024 * 1024;
    static readonly string[] ImageTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    protected readonly IHttpClientFactory _httpClientFactory;

    protected McpToolsBase(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    /// <summary>The projects the service knows: [{id, name, path}].</summary>
    protected static async Task<List<JsonElement>> ProjectsAsync(HttpClient client) =>
        await client.GetFromJsonAsync<List<JsonElement>>("/api/MdProjects") ?? [];

    /// <summary>The project with this name (case ignored), or null.</summary>
    static async Task<JsonElement?> FindProjectAsync(HttpClient client, string project)
    {
        foreach (var p in await ProjectsAsync(client))
            if (string.Equals(p.GetProperty("name").GetString(), project?.Trim(), StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }

    /// <summary>The project's folder on disk, null when no project has this name.</summary>
    protected async Task<string?> ResolveProjectPathAsync(HttpClient client, string project) =>
        (await FindProjectAsync(client, project))?.GetProperty("path").GetString();

    /// <summary>The project's Guid id as text, null when no project has this name.</summary>
    protected async Task<string?> ResolveProjectIdAsync(HttpClient client, string project) =>
        (await FindProjectAsync(client, project))?.GetProperty("id").GetString();

    /// <summary>One line per call on stderr: tool, project, request and the start of the answer.</summary>
    protected Task LogToolCall(string tool, string project, string? request, string? response)
    {
        var answer = response is { Length: > 200 } ? response[..200] + "…" : response;
        return Console.Error.WriteLineAsync($"[MdExplorer.Mcp] {tool} project={project} request={request} response={answer}");
    }

    /// <summary>
    /// The answer of redmine_download_attachment: where the file was saved, and the image itself when
    /// it is a png, jpeg, gif or webp of at most 5 MB (the service and this server share the disk).
    /// </summary>
    protected static CallToolResult AttachmentDownloadResult(HttpResponseMessage resp, string body)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { return RedmineTools.Error($"Error: MdExplorer answered {(int)resp.StatusCode}: {body}"); }
        if (!resp.IsSuccessStatusCode || root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("path", out var pathValue))
            return RedmineTools.Error(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e)
                ? "Error: " + e.GetString() : $"Error: MdExplorer answered {(int)resp.StatusCode}: {body}");

        var path = pathValue.GetString()!;
        var mime = root.TryGetProperty("mimeType", out var m) ? m.GetString() : null;
        var size = root.GetProperty("size").GetInt64();
        var content = new List<ContentBlock>
        {
            new TextContentBlock { Text = $"Saved {root.GetProperty("fileName").GetString()} ({mime}, {size} bytes) to {path} ({root.GetProperty("relativePath").GetString()} in the project)." }
        };
        if (mime != null && ImageTypes.Contains(mime.ToLowerInvariant()) && size <= MaxImageBytes && File.Exists(path))
            content.Add(ImageContentBlock.FromBytes(File.ReadAllBytes(path), mime));
        return new CallToolResult { Content = content };
    }
}
