/*
 * Exposes MCP tools that let a client browse, search, read and change files under a project's code
 * roots, forwarding each request as JSON over HTTP to the embedded MdExplorer engine. remote_list
 * sends a GET to the browse endpoint. Every other tool goes through FileOpAsync, which resolves
 * the project with ProjectAsync, adds projectPath and review:true, and POSTs to the files
 * endpoint. It returns either the engine's JSON or an 'Error (code): …' text built by Error.
 * remote_edit and remote_write read the file first and send its stamp back with the write, so a
 * write based on stale text can be refused. Counting and replacing text happens here; encoding and
 * storage are left to the engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Server;

namespace MdExplorer.Mcp;

/// <summary>
/// Tools that act on the code roots of a project: a local
/// folder when the root is on this machine, an SSH server when it is remote ('@alias' case).
/// Every path is a logical '@alias/…' path of MDE, the same the user sees; they all travel to
/// the embedded MDE as JSON over HTTP, the same path the app uses.
/// </summary>
[McpServerToolType]
public sealed class RemoteTools : McpToolsBase
{
    /// <summary>
    /// Shared description for the path parameter of most tools; remote_grep carries its own longer
    /// variant.
    /// </summary>
    const string PathHelp = "Logical path of a code root (local folder or remote SSH): '@alias' or '@alias/dir/file' (see code_roots).";

    public RemoteTools(IHttpClientFactory httpClientFactory) : base(httpClientFactory) { }

    [McpServerTool]
    [Description("List a folder of a code root (a local folder or one on an SSH server): subfolders first, then files, each with its logical path '@alias/…' and whether it is text. Use the remote_* tools to CHANGE every file of any code root (your own Edit/Write are refused there) and to read the files of a root whose code_roots entry has `remote` set.")]
    public async Task<string> remote_list(
        [Description("Project name (see GetProjects).")] string project,
        [Description(PathHelp)] string path)
    {
        // An unknown project comes back as error text rather than an exception, and that text
        // becomes the tool's answer unchanged.
        var (client, projectPath, error) = await ProjectAsync(project);
        if (error is not null) return error;
        // Both values are escaped so '@', '/' and spaces in a logical path survive as query
        // parameters, e.g. '@src/a b' becomes '%40src%2Fa%20b'.
        var url = "/api/coderoots/browse?projectPath=" + Uri.EscapeDataString(projectPath!) + "&path=" + Uri.EscapeDataString(path);
        try
        {
            var resp = await client.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            // Failures are turned into readable text and returned without logging; only successful
            // listings reach LogToolCall.
            if (!resp.IsSuccessStatusCode) return Error(resp, body);
            await LogToolCall("remote_list", project, path, body);
            return body;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is caught, so JSON or other errors still propagate to the
            // MCP host.
            return "Error connecting to MdExplorer: " + ex.Message;
        }
    }

    [McpServerTool]
    [Description("Read a text file of a code root (local or remote). Returns its text with line numbers ('  12| …') for reference — the numbers are NOT part of the file — and its real encoding when it is not UTF-8 (e.g. CP-850), with a warning when it does not match the root's rule for that extension. Binary files are refused.")]
    public async Task<string> remote_read(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path)
    {
        // When ok is false, body already holds the error text from FileOpAsync, ready to hand
        // back.
        var (ok, body) = await FileOpAsync("remote_read", project, new { op = "read", path });
        if (!ok) return body;
        // 'text' is required here: GetProperty throws if the engine's success body lacks it.
        var root = JsonDocument.Parse(body).RootElement;
        var text = root.GetProperty("text").GetString() ?? "";
        // Optional fields: a missing property or one of the wrong JSON kind gives null (or 0
        // below), which suppresses the matching note.
        var encoding = root.TryGetProperty("encoding", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
        var ruleEncoding = root.TryGetProperty("ruleEncoding", out var re) && re.ValueKind == JsonValueKind.String
            ? re.GetString() : null;
        var utf8Letters = root.TryGetProperty("utf8Letters", out var ul) && ul.ValueKind == JsonValueKind.Number
            ? ul.GetInt32() : 0;
        var numbered = new StringBuilder();
        // Splitting on '\n' keeps any '\r' at the end of each line, so CRLF files are shown with
        // their line endings untouched.
        var lines = text.Split('\n');
        // A trailing newline would add an empty last element, so it is not counted: "a\nb\n"
        // splits into three parts but counts 2, the same as "a\nb". An empty file still counts 1.
        var count = text.EndsWith('\n') ? lines.Length - 1 : lines.Length;
        for (var i = 0; i < count; i++)
            numbered.Append((i + 1).ToString().PadLeft(5)).Append("| ").Append(lines[i]).Append('\n');
        // A null or "utf-8" encoding adds nothing; any other name is reported so the caller avoids
        // characters the encoding cannot hold.
        var extra = encoding is null or "utf-8" ? "" : $", encoding {encoding}: write only characters it can hold";
        // The mismatch warning needs both encodings known and different; a missing rule gives no
        // warning.
        if (ruleEncoding is not null && encoding is not null && ruleEncoding != encoding)
            extra += $". WARNING: the root's rule says {ruleEncoding} for this extension, but the file is {encoding} — it was written " +
                     "by something that ignored the rule. Edits keep the file's real encoding; tell the user, do not convert on your own";
        if (utf8Letters > 0)
            extra += $". WARNING: the file is mixed: {utf8Letters} letters inside are UTF-8 (two or more bytes) and show as garbage " +
                     "in this encoding; tell the user (the MDE editor has «Repair mixed encoding»), do not rewrite them";
        // Header with path, counted lines and any notes, then the numbered body.
        return $"{path} ({count} lines{extra})\n{numbered}";
    }

    [McpServerTool]
    [Description("Search a .NET regular expression in the text files under a folder (or in one file) of a code root. For a remote root the search runs ON THE SERVER. It returns only the matching lines (path '@alias/…', line number, text); `.git` is skipped. Prefer it to reading many files.")]
    public async Task<string> remote_grep(
        [Description("Project name.")] string project,
        [Description("Logical path of a code root (local folder or remote SSH): '@alias' or '@alias/dir/file' (see code_roots). A folder searches everything under it.")] string path,
        [Description(".NET regular expression, e.g. 'SaveOrder\\s*\\('.")] string pattern,
        [Description("Case-insensitive (default false).")] bool? ignoreCase = null)
    {
        // A null or false ignoreCase is sent as false, so the engine always receives a boolean.
        var (ok, body) = await FileOpAsync("remote_grep", project, new { op = "grep", path, pattern, ignoreCase = ignoreCase == true });
        if (!ok) return body;
        var root = JsonDocument.Parse(body).RootElement;
        // Each hit becomes 'path:line: text'; a hit missing one of these properties throws.
        var hits = root.GetProperty("hits").EnumerateArray()
            .Select(h => $"{h.GetProperty("path").GetString()}:{h.GetProperty("line").GetInt32()}: {h.GetProperty("text").GetString()}")
            .ToList();
        // With no hits this message is returned even if the engine set truncated.
        if (hits.Count == 0) return $"No matches for '{pattern}' under {path}.";
        // Only a JSON true counts as truncated; a missing or other value means the list is
        // complete.
        var truncated = root.TryGetProperty("truncated", out var tr) && tr.ValueKind == JsonValueKind.True;
        return string.Join("\n", hits) + (truncated ? $"\n… more matches not shown (first {hits.Count}): narrow the path or the pattern." : "");
    }

    [McpServerTool]
    [Description("Edit a text file of a code root (local or remote) by replacing `old_text` with `new_text`: on code roots this is the way to change a file, your own Edit/Write are refused. `old_text` must appear exactly once (add surrounding lines to make it unique), unless `replace_all` is true. Read the file with remote_read first; copy `old_text` WITHOUT the line-number prefix. The write is refused if the file changed in the meantime: read it again. Your change is written to the file at once, and MDE keeps the original: the user reviews it piece by piece and can keep or undo each piece. Tell the user which files you changed and that they are waiting for review.")]
    public async Task<string> remote_edit(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path,
        [Description("Exact text to replace (no line-number prefixes).")] string old_text,
        [Description("Replacement text.")] string new_text,
        [Description("Replace every occurrence (default false).")] bool? replace_all = null)
    {
        // Needed before Occurrences: an empty string is found at every index without advancing, so
        // its loop would never end.
        if (string.IsNullOrEmpty(old_text)) return "Error: old_text is empty.";
        // The read is logged under remote_edit, and it supplies both the current text and the
        // stamp the write must echo.
        var (ok, body) = await FileOpAsync("remote_edit", project, new { op = "read", path });
        if (!ok) return body;
        var read = JsonDocument.Parse(body).RootElement;
        var text = read.GetProperty("text").GetString() ?? "";
        var stamp = read.GetProperty("stamp").GetString();
        // Occurrences are ordinal and non-overlapping, the same way string.Replace walks the text,
        // so the count reported later matches what was replaced.
        var count = Occurrences(text, old_text);
        if (count == 0)
            return "Error: old_text not found in " + path + ". Read the file again (remote_read) and copy the text exactly, without line numbers.";
        if (count > 1 && replace_all != true)
            return $"Error: old_text appears {count} times in {path}: add surrounding lines to make it unique, or set replace_all.";
        // ReplaceFirst is only reached when count is exactly 1 or replace_all is off with one
        // match, so its match always exists.
        var updated = replace_all == true ? text.Replace(old_text, new_text, StringComparison.Ordinal) : ReplaceFirst(text, old_text, new_text);
        // The stamp from the read goes back with the new text, letting the engine detect a change
        // made between the two calls.
        var (wok, wbody) = await FileOpAsync("remote_edit", project, new { op = "write", path, text = updated, stamp });
        return wok ? $"Edited {path}: {(replace_all == true ? count : 1)} replacement(s), waiting for the user's review." : wbody;
    }

    [McpServerTool]
    [Description("Write a whole text file of a code root (local or remote): creates it (with missing folders) if it does not exist, otherwise replaces its content. Your change is written to the file at once, and MDE keeps the original: the user reviews it piece by piece and can keep or undo each piece. Tell the user which files you changed and that they are waiting for review. The write keeps the encoding: an existing file stays in its own encoding (and BOM), a new file gets the encoding the root assigns to its extension (e.g. CP-850 for .cbl), UTF-8 if none; a character the encoding cannot hold is refused. For small changes to an existing file prefer remote_edit.")]
    public async Task<string> remote_write(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path,
        [Description("The full new content.")] string text)
    {
        // Follows the file's own encoding server-side (CP-850 stays CP-850); the root's
        // rule decides the encoding of a NEW file.
        var (exists, body) = await FileOpAsync("remote_write", project, new { op = "read", path });
        // A failed read is either a real error or the engine's not_found; only the latter leads to
        // creating the file.
        if (!exists)
        {
            // IsCode matches the 'Error (not_found)' prefix that Error builds from the engine's
            // code field.
            if (!IsCode(body, "not_found")) return body;
            var (cok, cbody) = await FileOpAsync("remote_write", project, new { op = "create", path, text });
            return cok ? "Created " + path + " (waiting for the user's review)." : cbody;
        }
        // The file exists, so its stamp is sent with the write, just as in remote_edit.
        var stamp = JsonDocument.Parse(body).RootElement.GetProperty("stamp").GetString();
        var (wok, wbody) = await FileOpAsync("remote_write", project, new { op = "write", path, text, stamp });
        return wok ? "Wrote " + path + " (waiting for the user's review)." : wbody;
    }

    [McpServerTool]
    [Description("Create a folder (and missing parents) in a code root (local or remote).")]
    public async Task<string> remote_mkdir(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path)
    {
        // Folder creation is passed straight to the engine; its error text is returned as is.
        var (ok, body) = await FileOpAsync("remote_mkdir", project, new { op = "mkdir", path });
        return ok ? "Created folder " + path + "." : body;
    }

    [McpServerTool]
    [Description("Delete a FILE of a code root (local or remote); delete only what the user asked for. A folder is refused: delete its files one by one, so that the user can review and undo each deletion (MDE keeps the original of every deleted file).")]
    public async Task<string> remote_delete(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path,
        [Description("Not used on code roots: folders are refused.")] bool? recursive = null)
    {
        // recursive is forwarded as a plain boolean; the tool description says the engine refuses
        // folders.
        var (ok, body) = await FileOpAsync("remote_delete", project, new { op = "delete", path, recursive = recursive == true });
        return ok ? "Deleted " + path + " (waiting for the user's review)." : body;
    }

    [McpServerTool]
    [Description("Rename or move a FILE inside the same code root (local or remote); the destination must not exist. A folder is refused: move its files one by one, so the user can review and undo each move.")]
    public async Task<string> remote_move(
        [Description("Project name.")] string project,
        [Description(PathHelp)] string path,
        [Description("Destination logical path in the same root, e.g. '@alias/new/name.cs'.")] string to)
    {
        // Both paths travel as logical paths; the engine resolves them within the root.
        var (ok, body) = await FileOpAsync("remote_move", project, new { op = "move", path, to });
        return ok ? $"Moved {path} to {to} (waiting for the user's review)." : body;
    }

    /// <summary>Resolves the project and its HTTP client.</summary>
    async Task<(HttpClient client, string? projectPath, string? error)> ProjectAsync(string project)
    {
        // The relative URLs used later depend on this named client having a base address.
        var client = _httpClientFactory.CreateClient("MdExplorer");
        var projectPath = await ResolveProjectPathAsync(client, project);
        // A null path means the name did not resolve; the client is still returned so callers keep
        // one tuple shape.
        return projectPath is null
            ? (client, null, "Project '" + project + "' not found. Use GetProjects to list the available names.")
            : (client, projectPath, null);
    }

    /// <summary>POSTs a file operation; on an engine refusal the body is already the consumer's
    /// 'Error (code): …' text, on success the engine's JSON body.</summary>
    async Task<(bool ok, string body)> FileOpAsync(string tool, string project, object request)
    {
        // The project is resolved again on every operation, so remote_edit and remote_write
        // resolve it twice.
        var (client, projectPath, error) = await ProjectAsync(project);
        if (error is not null) return (false, error);
        // Same fields whether the caller used an anonymous object or a Dictionary: the
        // operation travels as a real JSON object, with the projectPath the engine checks
        // for the code root, and review:true so MDE keeps the change for the user's review.
        var fields = JsonSerializer.SerializeToElement(request).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
        // Added after the request's fields, so these two always overwrite any same-named field the
        // caller passed.
        fields["projectPath"] = projectPath!;
        fields["review"] = true;
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync("/api/coderoots/files", content);
            var body = await resp.Content.ReadAsStringAsync();
            // JsonElement.ToString yields the raw string for a string value, so the log shows e.g.
            // 'read' without quotes.
            var op = fields.TryGetValue("op", out var o) ? o.ToString() : "?";
            // On success only "ok" is logged rather than the possibly large file body; on failure
            // the engine's body is logged.
            await LogToolCall(tool, project, op + " " + (fields.TryGetValue("path", out var p) ? p.ToString() : ""), resp.IsSuccessStatusCode ? "ok" : body);
            // Failures are converted to text here, so every caller can return body directly.
            return resp.IsSuccessStatusCode ? (true, body) : (false, Error(resp, body));
        }
        catch (HttpRequestException ex) { return (false, "Error connecting to MdExplorer: " + ex.Message); }
    }

    /// <summary>The message of an MDE error body ('Error (code): …'), the HTTP status wrapped
    /// when the body is not the engine's JSON.</summary>
    static string Error(HttpResponseMessage resp, string body)
    {
        try
        {
            // A body that is not JSON (an HTML error page, plain text) throws JsonException and
            // falls to the catch below.
            var root = JsonDocument.Parse(body).RootElement;
            // Without an 'error' property the whole body becomes the message.
            var message = root.TryGetProperty("error", out var m) ? m.GetString() : body;
            var code = root.TryGetProperty("code", out var c) ? c.GetString() : null;
            // E.g. {"code":"not_found","error":"x"} gives "Error (not_found): x"; without a code
            // it is "Error: x".
            return code is not null ? "Error (" + code + "): " + message : "Error: " + message;
        }
        catch (JsonException) { return $"Error: MdExplorer answered {(int)resp.StatusCode}: {body}"; }
    }

    /// <summary>
    /// Ordinal prefix test on the text produced by Error, so it only works on messages that carried
    /// an engine code.
    /// </summary>
    static bool IsCode(string error, string code) => error.StartsWith("Error (" + code + ")", StringComparison.Ordinal);
    static int Occurrences(string text, string what)
    {
        int n = 0;
        // Each search restarts after the previous match, so matches never overlap: "aa" is found
        // once in "aaa".
        for (var i = text.IndexOf(what, StringComparison.Ordinal); i >= 0; i = text.IndexOf(what, i + what.Length, StringComparison.Ordinal)) n++;
        return n;
    }
    static string ReplaceFirst(string text, string what, string with)
    {
        var i = text.IndexOf(what, StringComparison.Ordinal);
        // Range slicing rebuilds the string around the first match; a missing match (index -1)
        // would throw, so callers check the count first.
        return text[..i] + with + text[(i + what.Length)..];
    }
}
