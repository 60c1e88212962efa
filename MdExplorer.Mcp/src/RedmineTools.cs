/*
 * Exposes Redmine operations as MCP tools by forwarding each one to MdExplorer's HTTP API through
 * the named "MdExplorer" client. Every tool first turns the MdExplorer project name into an id
 * with ResolveProjectIdAsync, then does one of three things: GetAsync builds a query string,
 * WriteAsync sends a JSON change set, or the download tool posts a request and builds a tool
 * result. Each completed call is logged with LogToolCall, using the tool name, the project, a
 * summary of the request and the raw response body. An unknown project or an HttpRequestException
 * becomes a message instead of an exception; only the download tool wraps its messages in a
 * CallToolResult.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace MdExplorer.Mcp;

/// <summary>
/// MCP tools for Redmine. They talk to MdExplorer's /api/redmine/* endpoints.
/// Reads return MdExplorer's answer as it is; writes send only the fields that are set.
/// </summary>
[McpServerToolType]
public sealed class RedmineTools : McpToolsBase
{
    /// <summary>
    /// Shared by the project parameter of every tool, so each tool describes that parameter the
    /// same way.
    /// </summary>
    private const string ProjectDescription = "MdExplorer project name. Use GetProjects first to discover available project names.";

    /// <summary>
    /// The factory goes to the base class, which exposes it as _httpClientFactory; each tool call
    /// creates its client from it.
    /// </summary>
    public RedmineTools(IHttpClientFactory httpClientFactory) : base(httpClientFactory) { }

    [McpServerTool]
    [Description("Redmine: the open issues assigned to the current user, most recently updated first, in the Redmine projects configured for this MdExplorer project. Use it for 'what should I work on' and to pick an issue to read.")]
    public Task<string> redmine_find_my_issues(
            [Description(ProjectDescription)] string project,
            [Description("Max issues (default 25, cap 100).")] int? limit = null) =>
        GetAsync("redmine_find_my_issues", project, pid =>
            $"/api/redmine/issues?projectId={pid}&assignedToMe=true&limit={limit ?? 25}");

    [McpServerTool]
    [Description("Redmine: searches issues. 'text' matches subject, description AND notes. 'status' is 'open' (default), 'closed', '*' for all, or a status name. 'redmineProjects' (comma-separated identifiers) overrides the configured ones, e.g. to read a related project.")]
    public Task<string> redmine_search_issues(
            [Description(ProjectDescription)] string project,
            [Description("Text to look for in subject, description and notes (optional).")] string? text = null,
            [Description("open (default), closed, * (all), or a status name.")] string? status = null,
            [Description("Tracker name or id (optional).")] string? tracker = null,
            [Description("Only issues assigned to me (default false).")] bool? assignedToMe = null,
            [Description("Comma-separated Redmine project identifiers (optional; default: the configured ones).")] string? redmineProjects = null,
            [Description("Max issues (default 25, cap 100).")] int? limit = null) =>
        GetAsync("redmine_search_issues", project, pid =>
            $"/api/redmine/issues?projectId={pid}&limit={limit ?? 25}&assignedToMe={(assignedToMe == true ? "true" : "false")}" +
            Q("text", text) + Q("status", status) + Q("tracker", tracker) + Q("projects", redmineProjects));

    [McpServerTool]
    [Description("Redmine: one issue with description, custom fields, the notes history (journals), the statuses YOU may move it to (allowedStatuses) and 'textFormatting' (markdown or textile) — the format to use when you write to this server. 'attachments' lists the files attached to the issue with their id: an image embedded in the description or in a note is one of them, cited by file name ('![](screen.png)' in markdown, '!screen.png!' in textile). To SEE an image or read a file, call redmine_download_attachment with that id.")]
    public Task<string> redmine_get_issue(
            [Description(ProjectDescription)] string project,
            [Description("The issue number, e.g. 1234 (without #).")] int issueId) =>
        GetAsync("redmine_get_issue", project, pid => $"/api/redmine/issue/{issueId}?projectId={pid}");

    [McpServerTool]
    [Description("Redmine: downloads one attachment of an issue (READ) into the project folder ('.md/redmine-attachments/<issue>/') and returns where it was saved. If it is an image (png/jpeg/gif/webp, up to 5 MB) the image itself is returned too, so you can look at it — e.g. to describe a screenshot or turn a drawn diagram into PlantUML; for any other file open the returned 'path' with your file tools. Get the attachment id from redmine_get_issue ('attachments').")]
    public async Task<CallToolResult> redmine_download_attachment(
            [Description(ProjectDescription)] string project,
            [Description("The issue number, e.g. 1234 (without #).")] int issueId,
            [Description("The attachment id, from the 'attachments' list of redmine_get_issue, e.g. 87.")] int attachmentId)
    {
        var client = _httpClientFactory.CreateClient("MdExplorer");
        var pid = await ResolveProjectIdAsync(client, project);
        if (pid == null) return Error($"Project '{project}' not found.");

        try
        {
            // The project id travels in a JSON body rather than the query string, because this
            // endpoint is called with POST.
            var json = JsonSerializer.Serialize(new { projectId = pid });
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(
                $"/api/redmine/issue/{issueId}/attachment/{attachmentId}/download", content);
            // The body is read whatever the status code is, and both the response and the body are
            // handed to AttachmentDownloadResult so it can judge the outcome.
            var body = await resp.Content.ReadAsStringAsync();
            // The call is logged before the result is built, so the log holds the raw answer.
            await LogToolCall("redmine_download_attachment", project, $"issueId={issueId},attachmentId={attachmentId}", body);
            return AttachmentDownloadResult(resp, body);
        }
        catch (HttpRequestException ex)
        {
            return Error($"Error connecting to MdExplorer: {ex.Message}");
        }
    }

    [McpServerTool]
    [Description("Redmine: what a Redmine project accepts and what YOU may do there — trackers, statuses, priorities, members (for assignee), custom fields, 'myPermissions' (add_issues, edit_issues, add_issue_notes…) and 'writable' (whether MdExplorer may write there). Call it before creating or updating.")]
    public Task<string> redmine_project_options(
            [Description(ProjectDescription)] string project,
            [Description("Redmine project identifier, e.g. 'banca-esempio'.")] string redmineProject) =>
        GetAsync("redmine_project_options", project, pid =>
            $"/api/redmine/project-options?projectId={pid}" + Q("project", redmineProject));

    [McpServerTool]
    [Description("Redmine: CREATES an issue — a WRITE: only when the user explicitly asks, and never retry after a success (it would make a duplicate). Write description in the server's 'textFormatting' (see redmine_project_options). Tracker, priority and assignee take a name or id; assignee 'me' for yourself. Custom fields: a JSON object {\"Name\": \"value\"}. Errors say what is missing (a required custom field, a permission) and nothing is created.")]
    public Task<string> redmine_create_issue(
            [Description(ProjectDescription)] string project,
            [Description("Redmine project identifier, e.g. 'banca-esempio'.")] string redmineProject,
            [Description("Subject (title).")] string subject,
            [Description("Tracker name or id; required when the project has more than one.")] string? tracker = null,
            [Description("Description, in the server's textFormatting (optional).")] string? description = null,
            [Description("Priority name or id (optional).")] string? priority = null,
            [Description("Assignee: member name or id, or 'me' (optional).")] string? assignedTo = null,
            [Description("Custom fields as a JSON object, e.g. {\"Ambiente\": \"Collaudo\"} (optional).")] string? customFields = null) =>
        WriteAsync("redmine_create_issue", project,
            HttpMethod.Post, "/api/redmine/issue",
            new { project = redmineProject, subject, tracker, description, priority, assignedTo }, customFields);

    [McpServerTool]
    [Description("Redmine: UPDATES an issue and/or adds a note — a WRITE: only when the user explicitly asks. Pass only what changes. Status must be one of the issue's allowedStatuses (redmine_get_issue). Notes and description in the server's textFormatting. Assignee: member name or id, 'me', or 'none' to clear. After the update the issue is read back: anything Redmine silently ignored comes back as an error.")]
    public Task<string> redmine_update_issue(
            [Description(ProjectDescription)] string project,
            [Description("The issue number, e.g. 1234.")] int issueId,
            [Description("A note to add (optional).")] string? notes = null,
            [Description("New status name or id (optional).")] string? status = null,
            [Description("New assignee: name, id, 'me' or 'none' (optional).")] string? assignedTo = null,
            [Description("New priority name or id (optional).")] string? priority = null,
            [Description("New subject (optional).")] string? subject = null,
            [Description("New description, replacing the old one (optional).")] string? description = null,
            [Description("Custom fields as a JSON object, e.g. {\"Ambiente\": \"Produzione\"} (optional).")] string? customFields = null) =>
        WriteAsync("redmine_update_issue", project,
            HttpMethod.Put, $"/api/redmine/issue/{issueId}",
            new { notes, status, assignedTo, priority, subject, description }, customFields);

    /// <summary>
    /// Gives "" for null or whitespace, otherwise an ampersand-prefixed pair with the value trimmed
    /// and escaped. For example, Q("status", " In progress ") gives "&amp;status=In%20progress".
    /// </summary>
    private static string Q(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? "" : $"&{name}={Uri.EscapeDataString(value.Trim())}";

    /// <summary>
    /// The url delegate gets the resolved project id, so the path can only be built after the
    /// lookup succeeds. An unknown project gives a plain sentence, not an error result.
    /// </summary>
    private async Task<string> GetAsync(string tool, string project, Func<string, string> url)
    {
        var client = _httpClientFactory.CreateClient("MdExplorer");
        var pid = await ResolveProjectIdAsync(client, project);
        if (pid == null) return $"Project '{project}' not found.";

        try
        {
            var path = url(pid);
            // The status code is not checked: error bodies from MdExplorer are returned just like
            // successful ones.
            var body = await (await client.GetAsync(path)).Content.ReadAsStringAsync();
            // The log records the full path, including the query string, alongside the answer.
            await LogToolCall(tool, project, path, body);
            return body;
        }
        catch (HttpRequestException ex)
        {
            return $"Error connecting to MdExplorer: {ex.Message}";
        }
    }

    /// <summary>
    /// Sends {"projectId": ..., "change": {...}}, where change holds the set fields of the
    /// anonymous object plus an optional customFields map. It returns either MdExplorer's body or a
    /// message, and it sends nothing when the project is unknown or customFields is not valid JSON.
    /// </summary>
    private async Task<string> WriteAsync(string tool, string project, HttpMethod method, string path,
        object fields, string? customFields)
    {
        var client = _httpClientFactory.CreateClient("MdExplorer");
        var pid = await ResolveProjectIdAsync(client, project);
        if (pid == null) return $"Project '{project}' not found.";

        // Serializing with default options keeps the member names exactly as declared, and null
        // members become null nodes.
        var change = JsonSerializer.SerializeToNode(fields)!.AsObject();
        // Unset fields are dropped, not sent as null.
        foreach (var empty in change.Where(p => p.Value == null).Select(p => p.Key).ToList())
            change.Remove(empty);

        // A blank customFields is skipped, so no "customFields" key is sent at all.
        if (!string.IsNullOrWhiteSpace(customFields))
        {
            try
            {
                // Values may be any JSON kind. JsonElement.ToString yields a string's own text and
                // the raw text of anything else, so {"Ambiente":"Collaudo","Count":3} is sent as
                // {"Ambiente":"Collaudo","Count":"3"}.
                var parsed = JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(customFields)!;
                change["customFields"] = JsonSerializer.SerializeToNode(parsed.ToDictionary(
                    kv => kv.Key, kv => kv.Value.ToString()));
            }
            catch (JsonException)
            {
                // A JSON array or malformed text lands here, and the method returns before any
                // request is made.
                return "customFields must be a JSON object, e.g. {\"Ambiente\": \"Collaudo\"}. Nothing was sent.";
            }
        }

        try
        {
            // The project id sits beside the change object, not inside it, so the change keys are
            // exactly the fields the caller set.
            using var request = new HttpRequestMessage(method, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { projectId = pid, change }), System.Text.Encoding.UTF8, "application/json")
            };
            // As in GetAsync, the body is returned regardless of the HTTP status.
            var body = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
            // The log entry combines the method, the path and the serialized change, so a write
            // can be traced to the exact fields that were sent.
            await LogToolCall(tool, project, $"{method} {path} {change.ToJsonString()}", body);
            return body;
        }
        catch (HttpRequestException ex)
        {
            return $"Error connecting to MdExplorer: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds a result flagged IsError that carries the text as its single content block; it is
    /// internal static, so code outside this class can reuse it.
    /// </summary>
    internal static CallToolResult Error(string text) => new()
    {
        IsError = true,
        Content = new List<ContentBlock> { new TextContentBlock { Text = text } }
    };
}
