using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MdExplorer.RemoteProtocol;

public sealed class RemoteRequest
{
    public int Id { get; set; }
    public string Op { get; set; } = "";
    public string? Path { get; set; }
    public string? To { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// The value a read or stat returned. A write is refused with "changed" when it no longer
    /// equals the file's current stamp.
    /// </summary>
    public string? Stamp { get; set; }
    public bool Recursive { get; set; }
    /// Explicit encoding for a read or write. Null uses the extension rule or the file's own detection.
    public string? Encoding { get; set; }
    /// Session-wide extension rules.
    public Dictionary<string, string>? ExtensionEncodings { get; set; }
    public string? Pattern { get; set; }
    public List<string>? Patterns { get; set; }
    /// <summary>
    /// Extensions with their leading dot, such as ".md", compared ignoring case.
    /// </summary>
    public List<string>? Extensions { get; set; }
    public bool IgnoreCase { get; set; }
    public string? Query { get; set; }
    /// <summary>
    /// Zero or less lets the workspace apply its default cap: 1000 hits for grep, 500 files for
    /// find.
    /// </summary>
    public int MaxHits { get; set; }
    /// <summary>
    /// Folder names skipped at any depth. Find and tree always skip .git as well.
    /// </summary>
    public List<string>? Exclude { get; set; }
}

public sealed class RemoteResponse
{
    public int Id { get; set; }
    public bool Ok { get; set; }
    public RemoteError? Error { get; set; }
    public RemoteHello? Hello { get; set; }
    public List<RemoteEntry>? Entries { get; set; }
    public RemoteEntry? Entry { get; set; }
    public string? Text { get; set; }
    public string? Stamp { get; set; }
    /// Read only: whether the file carries a byte order mark.
    public bool? Bom { get; set; }
    public string? Encoding { get; set; }
    /// Read only. The encoding the file's extension rule asks for; null when no rule matches.
    public string? RuleEncoding { get; set; }
    /// Read only: the letter count reported by the decoding.
    public int? Utf8Letters { get; set; }
    public List<RemoteHit>? Hits { get; set; }
    /// <summary>
    /// True when more matched than the cap. The list then holds exactly the cap.
    /// </summary>
    public bool? Truncated { get; set; }
    /// Info only: git repository enclosing the root, or null. Resolved from the server filesystem.
    public RemoteGitInfo? Git { get; set; }
}

public sealed class RemoteError
{
    /// Machine stable, e.g. not_found, not_empty, outside_root, exists, binary, bad_request, changed, link, timeout.
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class RemoteHello
{
    public int Protocol { get; set; }
    public string Version { get; set; } = "";
    /// Absolute path on the server host. Known for display and diagnostics; relative paths stay the wire's paths.
    public string Root { get; set; } = "";
}

public sealed class RemoteEntry
{
    /// Relative to root, "/" separated; empty for the root itself. Stable within one session.
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    /// Omitted for folders; files always carry it.
    public long Size { get; set; }
    public bool IsText { get; set; }
    /// Set instead of IsText when the file exists but cannot be read (permissions). One bad file must not void a listing.
    public string? Unreadable { get; set; }
    public string? Stamp { get; set; }
}

public sealed class RemoteHit
{
    public string Path { get; set; } = "";
    /// <summary>
    /// One-based line number within the decoded text.
    /// </summary>
    public int Line { get; set; }
    /// <summary>
    /// Capped at 1000 characters, so longer lines arrive cut.
    /// </summary>
    public string Text { get; set; } = "";
    /// For a multi-pattern search: index of the pattern in the request list that this line matched.
    /// Omitted for single-pattern searches.
    public int? Pattern { get; set; }
}

/// Git state of the exported root: the repository enclosing it (its own work tree) and its configured remote URLs.
public sealed class RemoteGitInfo
{
    /// Absolute path on the SERVER host to the work tree containing the root.
    public string Top { get; set; } = "";
    public List<RemoteGitRemote> Remotes { get; set; } = new();
}

public sealed class RemoteGitRemote
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
