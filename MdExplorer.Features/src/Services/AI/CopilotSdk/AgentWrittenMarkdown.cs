using System.Text.Json;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.AI.CopilotSdk;

/// <summary>
/// Which existing .md files the document agent just wrote — from the tool call that wrote them.
///
/// The agent edits Markdown through its own tools, which do not go through
/// <see cref="MdExplorer.Abstractions.Services.IMarkdownService"/> and so never reach
/// <see cref="MdExplorer.Abstractions.Events.ApplicationEvents.OnDocumentContentChanged"/>: the
/// preview kept the version it loaded until you reopened the document. Only files that exist on disk
/// after the call are reported.
///
/// Two shapes occur: the `apply_patch` patch bundle (paths in its `*** Add File: / *** Update File: /
/// *** Move to:` headers) and the structured create/edit calls (a `"path"` argument). Only a Markdown
/// path inside the workspace is reported — any other file the agent writes does not change the open
/// document.
/// </summary>
internal static class AgentWrittenMarkdown
{
    /// <summary>
    /// Multiline makes ^ and $ match at each line of the bundle. $ then matches only before \n, so
    /// the trailing \s* also drops a \r from CRLF patches, and the lazy path keeps no trailing
    /// spaces.
    /// </summary>
    private static readonly Regex PatchHeader = new(
        @"^\*\*\*\s+(?:(?:Add|Update)\s+File|Move\s+to):\s*(?<path>.+?)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Existing <c>.md</c> files under <paramref name="workingDirectory"/> written in <paramref name="arguments"/>.</summary>
    public static IReadOnlyList<string> Paths(JsonElement? arguments, string workingDirectory)
    {
        var result = new List<string>();
        // Null arguments or a blank directory give an empty list.
        if (arguments == null || string.IsNullOrWhiteSpace(workingDirectory))
            return result;

        // The root gets a trailing separator so the prefix test below needs a whole directory
        // name. Without it, "/work" would also accept "/work2/a.md".
        var root = Path.GetFullPath(workingDirectory);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;

        var candidates = new List<string>();
        Collect(arguments.Value, candidates);

        // On Windows the same file can be named in different case, so it is compared
        // case-insensitively there. A bundle can also name one file twice, for example in Update
        // and Move to.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            string full;
            // Relative paths are resolved against the workspace, not the process's current
            // directory. GetFullPath also folds "..", so "../x.md" is caught by the prefix test.
            try { full = Path.GetFullPath(Path.IsPathRooted(candidate) ? candidate : Path.Combine(root, candidate)); }
            catch (Exception) { continue; }   // malformed path from the model — ignore it

            if (!full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                continue;                      // escaped the workspace
            if (!full.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                continue;                      // not Markdown — nothing the preview holds changed
            if (!File.Exists(full))
                continue;                      // not on disk — nothing to reload

            if (seen.Add(full))
                result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// Every string anywhere in the argument tree that could be a path: the patch header lines of a
    /// bundle, or a bare `"path"` value. Whether each is an existing .md under the workspace is
    /// decided by the caller, so a stray string can only cost a file check, never a wrong report.
    /// </summary>
    private static void Collect(JsonElement element, List<string> candidates)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Collect(property.Value, candidates);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    Collect(item, candidates);
                break;
            case JsonValueKind.String:
                var text = element.GetString();
                if (string.IsNullOrWhiteSpace(text))
                    break;
                // A string with a newline is treated as a patch bundle, and only its header lines
                // count. Body text that mentions a .md file is not taken.
                if (text.IndexOf('\n') >= 0)
                {
                    foreach (Match header in PatchHeader.Matches(text))
                        candidates.Add(header.Groups["path"].Value);
                }
                else if (text.Trim().EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(text.Trim());
                }
                break;
        }
    }
}
