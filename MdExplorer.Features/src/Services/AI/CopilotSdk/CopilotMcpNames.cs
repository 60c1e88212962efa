namespace MdExplorer.Features.Services.AI.CopilotSdk;

using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>
/// Which MCP servers exist on this machine / in this working directory. The ACP runner's permission prompt can show the server id an ACP-native
/// agent attaches to a tool call — this lets the Settings UI present a
/// selectable list instead of making the admin retype a name. Also feeds the SDK
/// runner's read-only tool allow-set.
///
/// - <b>Names this process observed</b> — recorded by <see cref="LearnMcpPermissionService"/>
///   every time a permission request for a tool from a named server arrives. The only
///   source that sees servers the host didn't configure itself (plugin-bundled
///   ones): the SDK's disk-config merge makes the agent spawn those silently, so the
///   host can't enumerate them without guessing Copilot CLI's plugin layout.
/// - <b><c>~/.copilot/mcp-config.json</c></b> — user/global config (explicitly
///   host-specific, unlike project-level config).
/// - <b><c>&lt;workingDirectory&gt;/.vscode/mcp.json</c></b> — project config.
///
/// <c>github-mcp-server</c> is always listed (Copilot CLI's built-in GitHub MCP server —
/// read-only fan-out, proposal-first writes).
/// </summary>
public static class CopilotMcpNames
{
    /// <summary>
    /// Copilot CLI's built-in GitHub MCP server (read-only fan-out, proposal-first
    /// writes) — always listed in the Settings allowlist autocomplete even when
    /// no config file enumerates it (it's a built-in, not a configured server).
    /// </summary>
    public const string BuiltInGitHub = "github-mcp-server";

    /// <summary>
    /// Process-wide set of observed names (the byte value is unused). It is never cleared, so a
    /// name stays listed for the life of the process. Ordinal comparison keeps names that differ
    /// only in case as separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Seen = new(StringComparer.Ordinal);

    /// <summary>
    /// Record an MCP server name this process observed in a permission request (Copilot
    /// CLI asserts an MCP server owns a tool being called, e.g. plugin-bundled ones that
    /// no config file in this workspace enumerates). Empty or whitespace-only
    /// names are ignored.
    /// </summary>
    public static void Learn(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // TryAdd makes a repeat report of the same name a no-op.
        Seen.TryAdd(name, 0);
    }

    /// <param name="problems">Files that exist but couldn't be parsed, or nameable files
    /// that couldn't be read — so the Settings UI can surface a silent autocomplete miss
    /// instead of leaving the admin to guess why an entry never shows up.</param>
    public static List<string> Known(string workingDirectory, out List<string> problems)
    {
        problems = new();
        // Seeding the built-in here keeps it listed even when no config file names it. The set
        // also merges a name that appears in several sources into one entry.
        var names = new HashSet<string>(StringComparer.Ordinal) { BuiltInGitHub };

        // Enumerating the concurrent dictionary is allowed while Learn runs on other threads.
        foreach (var learned in Seen.Keys)
            names.Add(learned);

        var userConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".copilot", "mcp-config.json");
        // The user config keeps servers under "mcpServers", while the project file uses "servers".
        AddFrom(userConfig, "mcpServers", names, problems);

        // Without a working directory, only the project config is skipped, and nothing is added to
        // problems.
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            var projectConfig = Path.Combine(workingDirectory, ".vscode", "mcp.json");
            AddFrom(projectConfig, "servers", names, problems);
        }

        // Ordinal sort gives the UI a stable order between calls.
        return names.OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    private static void AddFrom(string file, string property, HashSet<string> names, List<string> problems)
    {
        // A missing file is normal and is not reported as a problem.
        if (!File.Exists(file)) return;
        try
        {
            using var doc = JsonDocument.Parse(
                File.ReadAllText(file),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // Any other shape adds nothing and reports nothing.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(property, out var servers) &&
                servers.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in servers.EnumerateObject())
                    names.Add(p.Name);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // This includes a file deleted after the Exists check, because FileNotFoundException
            // is an IOException.
            problems.Add($"{file}: {ex.Message}");
        }
    }
}
