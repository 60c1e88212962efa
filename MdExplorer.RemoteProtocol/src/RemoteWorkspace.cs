using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace MdExplorer.RemoteProtocol;

/// Filesystem operations confined to one root folder. No networking, no UI.
/// Every requested path goes through Resolve, which refuses any path escaping the
/// root (absolute paths, ..) and any symbolic link.
/// ExtensionEncodings holds per-extension encoding rules, applied when a read or write carries no explicit Encoding.
public sealed class RemoteWorkspace
{
    public const int DefaultMaxHits = 1000;
    const int SniffBytes = 8192;
    const int MaxHitText = 1000;
    /// Default cap for find when the request carries none, like DefaultMaxHits for grep.
    public const int DefaultMaxFound = 500;
    /// Bounds a pattern that would otherwise run without limit against untrusted input.
    static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds (2);

    DecodedText? DecodeFile (string fullPath, byte[] bytes)
    {
        // Null means the bytes are not to be treated as text. Read and write turn that into
        // "binary", while search skips the file.
        var rule = TextDecoding.ForExtension (fullPath, bytes, ExtensionEncodings);
        // Without a rule the file decodes by its own detection.
        if (rule is null)
            return TextDecoding.Decode (bytes);
        // A NUL means the bytes are not text at all, unless the rule is utf-16.
        return bytes.AsSpan().IndexOf ((byte)0) >= 0 && !rule.StartsWith ("utf-16", StringComparison.Ordinal) ? null : TextDecoding.DecodeWithRule (bytes, rule);
    }

    public string Root { get; }

    /// Null when no extension rules are in use.
    public IReadOnlyDictionary<string, string>? ExtensionEncodings { get; set; }

    public RemoteWorkspace (string root)
    {
        // Trimming the trailing separator gives Root the form that Resolve compares against. For
        // example, "/srv/docs/" becomes "/srv/docs", so Root plus one separator is the prefix of
        // every path inside.
        var full = Path.TrimEndingDirectorySeparator (Path.GetFullPath (root));
        if (!Directory.Exists (full))
            throw new DirectoryNotFoundException ("root not found: " + full);
        Root = full;
    }

    /// Directories first then files, each alphabetic: the order the tree uses.
    public List<RemoteEntry> List (string path)
    {
        var full = Resolve (path);
        if (!Directory.Exists (full))
            throw NotFoundOrNotFolder (full, path);
        // Links and .git folders are hidden. An unreadable file still appears, flagged as
        // Unreadable.
        return new DirectoryInfo (full)
            .EnumerateFileSystemInfos ()
            .Where (e => !IsLink (e) && !(e is DirectoryInfo && e.Name == ".git"))
            .Select (ToEntry)
            .OrderBy (e => e.IsFolder ? 0 : 1).ThenBy (e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList ();
    }

    /// All files under path in one pass, for the content search. .git is skipped like everywhere else.
    public List<RemoteEntry> Tree (string path, IEnumerable<string>? exclude)
    {
        var full = Resolve (path);
        if (!Directory.Exists (full))
            throw NotFoundOrNotFolder (full, path);
        var skip = new HashSet<string> (exclude ?? [], StringComparer.OrdinalIgnoreCase) { ".git" };
        return [.. FilesUnder (full, skip).Select (f =>
        {
            var fi = new FileInfo (f);
            var entry = ToEntry (fi);
            // Tree entries carry stamps, while List and Find entries do not.
            entry.Stamp = StampOf (fi);
            return entry;
        })];
    }

    /// Matching files under path: substring match, or a "*/?" glob when the query has one.
    /// Links and .git are skipped.
    /// Second result is true when more matched than the cap and the list was cut there.
    public (List<RemoteEntry> Found, bool Truncated) Find (string path, string query, int maxFound, IEnumerable<string>? exclude)
    {
        var wanted = (query ?? "").Trim ();
        if (wanted.Length == 0)
            throw new RemoteFailure ("bad_request", "query required");
        var full = Resolve (path);
        if (!Directory.Exists (full))
            throw NotFoundOrNotFolder (full, path);
        var skip = new HashSet<string> (exclude ?? [], StringComparer.OrdinalIgnoreCase) { ".git" };
        Func<string, bool> matches;
        if (wanted.IndexOfAny (['*', '?']) >= 0)
        {
            // Escape makes every character literal, then the escaped * and ? become .* and .
            // again. The anchors make the glob match the whole name, so "*.md" becomes "^.*\.md$".
            var regex = new Regex ("^" + Regex.Escape (wanted).Replace ("\\*", ".*").Replace ("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
            matches = regex.IsMatch;
        }
        else
            matches = name => name.Contains (wanted, StringComparison.OrdinalIgnoreCase);
        var cap = maxFound > 0 ? maxFound : DefaultMaxFound;
        var found = new List<RemoteEntry> ();
        foreach (var file in FilesUnder (full, skip))
        {
            if (!matches (Path.GetFileName (file)))
                continue;
            // The cap is checked before adding. Exactly cap matches report false, and only a
            // further match reports true.
            if (found.Count == cap)
                return (found, true);
            found.Add (ToEntry (new FileInfo (file)));
        }
        return (found, false);
    }

    public RemoteEntry Stat (string path)
    {
        var full = Resolve (path);
        // A folder is checked first, otherwise the path is treated as a file. If neither exists,
        // the result is not_found.
        FileSystemInfo info = Directory.Exists (full) ? new DirectoryInfo (full) : new FileInfo (full);
        if (!info.Exists)
            throw new RemoteFailure ("not_found", "not found: " + path);
        var entry = ToEntry (info);
        if (info is FileInfo file)
            entry.Stamp = StampOf (file);
        return entry;
    }

    /// Bom says whether the decoded file carries a byte order mark.
    public (string Text, string Stamp, bool Bom, string Encoding, string? RuleEncoding, int Utf8Letters) Read (string path, string? encoding = null)
    {
        var info = ExistingFile (path);
        var bytes = File.ReadAllBytes (info.FullName);
        // An explicit Encoding bypasses the sniff.
        var decoded = !string.IsNullOrEmpty (encoding)
            ? TextDecoding.DecodeAs (bytes, encoding)
            : DecodeFile (info.FullName, bytes) ?? throw new RemoteFailure ("binary", "binary file: " + path);
        // RuleEncoding reports the extension rule as state; it does not change how the text was decoded.
        var rule = decoded.RuleEncoding ?? TextDecoding.ForExtension (info.FullName, bytes, ExtensionEncodings);
        return (decoded.Text, StampOf (info), decoded.Bom, decoded.Encoding, rule, decoded.Utf8Letters);
    }

    /// Optimistic concurrency: the stamp must equal the file's current one. Never silently overwrites a changed file.
    /// The file's own mark is kept while the encoding stays; utf-16 always gets one. No line-ending conversion.
    public string Write (string path, string text, string stamp, string? encoding = null)
    {
        if (text is null)
            throw new RemoteFailure ("bad_request", "text required");
        if (string.IsNullOrEmpty (stamp))
            throw new RemoteFailure ("bad_request", "stamp required: read the file first");
        var info = ExistingFile (path);
        // The stamp is the size and write time in UTC ticks: "120-" followed by the ticks for a
        // 120-byte file. It is checked before any other work, so a stale stamp never touches the
        // file.
        if (StampOf (info) != stamp)
            throw new RemoteFailure ("changed", "changed since read: " + path);
        // The current bytes are decoded again to learn the encoding and mark that the save must
        // keep.
        var original = DecodeFile (info.FullName, File.ReadAllBytes (info.FullName))
            ?? throw new RemoteFailure ("binary", "binary file: " + path);
        // An explicit Encoding is what the file is saved as; otherwise it keeps its current one.
        var saveAs = string.IsNullOrEmpty (encoding) ? original.Encoding : encoding;
        // A file that had a mark keeps it only when saved in the same encoding. Any utf-16 target
        // always gets one, and other changes drop it.
        var bom = saveAs.StartsWith ("utf-16", StringComparison.Ordinal) || (saveAs == original.Encoding && original.Bom);
        var bytes = TextDecoding.Encode (text, saveAs, bom);
        // Replace atomically so a crash mid-write leaves the old file intact.
        var temp = Path.Combine (info.DirectoryName!, "." + info.Name + ".mde-" + Guid.NewGuid ().ToString ("N") + ".tmp");
        try
        {
            // The temporary file sits in the same folder as the target. The GUID keeps concurrent
            // writes from sharing a name.
            File.WriteAllBytes (temp, bytes);
            // Carries the original file's Unix permission bits over, since the replacement is a
            // new file.
            if (!OperatingSystem.IsWindows ())
                File.SetUnixFileMode (temp, File.GetUnixFileMode (info.FullName));
            File.Move (temp, info.FullName, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is already gone. This removes it only
            // when writing or moving failed.
            if (File.Exists (temp))
                File.Delete (temp);
        }
        // The new stamp is what the next write must send.
        return StampOf (new FileInfo (info.FullName));
    }

    public string Create (string path, string text)
    {
        var full = ResolveNew (path);
        Directory.CreateDirectory (Path.GetDirectoryName (full)!);
        // The rule is asked with empty content. Without a rule, the new file is utf-8.
        var encoding = TextDecoding.ForExtension (full, [], ExtensionEncodings) ?? "utf-8";
        // CreateNew fails if the file appeared after ResolveNew checked, rather than overwriting
        // it.
        using (var stream = new FileStream (full, FileMode.CreateNew, FileAccess.Write))
        {
            var bytes = TextDecoding.Encode (text ?? "", encoding, encoding.StartsWith ("utf-16", StringComparison.Ordinal));
            stream.Write (bytes, 0, bytes.Length);
        }
        return StampOf (new FileInfo (full));
    }

    public void Mkdir (string path) => Directory.CreateDirectory (ResolveNew (path));

    public void Delete (string path, bool recursive)
    {
        var full = ResolveNotRoot (path);
        // A file is deleted whatever the recursive flag says.
        if (File.Exists (full))
        {
            File.Delete (full);
            return;
        }

        if (!Directory.Exists (full))
            throw new RemoteFailure ("not_found", "not found: " + path);
        // A non-recursive delete of a non-empty folder is refused here with not_empty.
        if (!recursive && Directory.EnumerateFileSystemEntries (full).Any ())
            throw new RemoteFailure ("not_empty", "folder not empty: " + path);
        Directory.Delete (full, recursive);
    }

    /// Neither side may be the root.
    public void Move (string path, string to)
    {
        var from = ResolveNotRoot (path);
        var dest = ResolveNew (to);
        var isFile = File.Exists (from);
        if (!isFile && !Directory.Exists (from))
            throw new RemoteFailure ("not_found", "not found: " + path);
        // The trailing separators stop a false prefix match. Moving "docs" to "docs2" passes,
        // while moving "docs" to "docs/sub" fails.
        if (!isFile && (dest + Path.DirectorySeparatorChar).StartsWith (from + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new RemoteFailure ("bad_request", "cannot move a folder into itself: " + path + " -> " + to);

        Directory.CreateDirectory (Path.GetDirectoryName (dest)!);
        if (isFile)
            File.Move (from, dest);
        else
            Directory.Move (from, dest);
    }

    public (List<RemoteHit> Hits, bool Truncated) Grep (string path, string pattern, bool ignoreCase, int maxHits, IEnumerable<string>? exclude, IEnumerable<string>? extensions = null)
    {
        if (string.IsNullOrEmpty (pattern))
            throw new RemoteFailure ("bad_request", "pattern required");
        return GrepCore (path, [pattern], indexed: false, ignoreCase, maxHits, exclude, extensions);
    }

    /// Patterns searched in one pass: each matching pattern yields a hit tagged with its index,
    /// so a client can tell terms apart.
    public (List<RemoteHit> Hits, bool Truncated) Grep (string path, IReadOnlyList<string>? patterns, bool ignoreCase, int maxHits, IEnumerable<string>? exclude, IEnumerable<string>? extensions = null)
    {
        if (patterns is null || patterns.Count == 0 || patterns.Any (string.IsNullOrEmpty))
            throw new RemoteFailure ("bad_request", "patterns required, none empty");
        return GrepCore (path, patterns, indexed: true, ignoreCase, maxHits, exclude, extensions);
    }

    /// extensions: the client's filter — only files with these extensions (".md") are read. Null = every file.
    (List<RemoteHit> Hits, bool Truncated) GrepCore (string path, IReadOnlyList<string> patterns, bool indexed, bool ignoreCase, int maxHits, IEnumerable<string>? exclude, IEnumerable<string>? extensions)
    {
        var full = Resolve (path);
        // All patterns are compiled before any file is opened, so an invalid one fails the whole
        // request as bad_request.
        var regexes = new Regex[patterns.Count];
        for (var k = 0; k < patterns.Count; k++)
        {
            try
            {
                regexes[k] = new Regex (patterns[k], RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0), RegexTimeout);
            }
            catch (ArgumentException e)
            {
                throw new RemoteFailure ("bad_request", "invalid pattern: " + e.Message);
            }
        }

        var limit = maxHits > 0 ? maxHits : DefaultMaxHits;
        // Exclude names compare case-sensitively here, whereas find and tree compare them ignoring
        // case.
        var skip = new HashSet<string> (exclude ?? [], StringComparer.Ordinal) { ".git" };
        // Path.GetExtension includes the dot, so ".md" matches "a.MD". A file without an extension
        // gives "" and is skipped unless "" is listed.
        var only = extensions is null ? null : new HashSet<string> (extensions, StringComparer.OrdinalIgnoreCase);
        var hits = new List<RemoteHit> ();
        IEnumerable<string> files;
        // The path may name a single file, which is then searched alone.
        if (File.Exists (full))
            files = [ full ];
        else if (Directory.Exists (full))
            files = FilesUnder (full, skip);
        else
            throw NotFoundOrNotFolder (full, path);
        foreach (var file in files)
        {
            if (only is not null && !only.Contains (Path.GetExtension (file)))
                continue;

            // Sniffs the first 8192 bytes before decoding the whole file, so binaries are skipped
            // cheaply.
            if (!LooksLikeText (file))
                continue;
            var lineNumber = 0;
            foreach (var line in DecodedLinesOrNothing (file, DecodeFile))
            {
                lineNumber++;
                // In multi-pattern mode, a line matching several patterns yields one hit per
                // pattern, in request order.
                for (var k = 0; k < regexes.Length; k++)
                {
                    bool hitLine;
                    try
                    {
                        hitLine = regexes[k].IsMatch (line);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // Carries where it was reached so the caller can skip one file instead of the search.
                        throw new RemoteFailure ("timeout", $"pattern too slow on {Relative (file)}:{lineNumber}");
                    }

                    if (!hitLine)
                        continue;
                    // Same rule as find: the result is truncated only when a hit exists beyond the
                    // limit.
                    if (hits.Count == limit)
                        return (hits, true);
                    hits.Add (new RemoteHit { Path = Relative (file), Line = lineNumber, Text = line.Length > MaxHitText ? line[..MaxHitText] : line, Pattern = indexed ? k : (int?)null });
                }
            }
        }
        return (hits, false);
    }

    /// Git state of this root's own work tree, or null when the root is not inside a repository. Reads .git
    /// directly (config), so no git binary has to be installed.
    /// The whole .git/ directory is never sent.
    public RemoteGitInfo? GitInfo ()
    {
        // Walks up from Root to the filesystem root, and the nearest .git folder or pointer file
        // wins. A pointer file without a gitdir line is passed over.
        for (DirectoryInfo? dir = new DirectoryInfo (Root); dir is not null; dir = dir.Parent)
        {
            var marker = Path.Combine (dir.FullName, ".git");
            string? gitDir = null;
            if (Directory.Exists (marker))
                gitDir = marker;
            else if (File.Exists (marker))
                gitDir = GitDirFromFile (marker); // worktree/submodule: ".git" is a pointer file to the real dir
            if (gitDir is null)
                continue;
            // Remotes live in the COMMON dir's config when this is a linked worktree; for a normal repo commondir
            // does not exist and common == gitDir.
            var configPath = Path.Combine (CommonGitDir (gitDir), "config");
            var remotes = File.Exists (configPath) ? GitConfig.Remotes (File.ReadAllLines (configPath)) : new List<RemoteGitRemote> ();
            return new RemoteGitInfo { Top = dir.FullName, Remotes = remotes };
        }
        return null;
    }

    /// ".git" file in a worktree/submodule: one line "gitdir: <path>", relative paths resolved against the FILE's
    /// directory.
    static string? GitDirFromFile (string dotGitFile)
    {
        var line = File.ReadLines (dotGitFile).FirstOrDefault (l => l.StartsWith ("gitdir:", StringComparison.Ordinal));
        if (line is null)
            return null;
        var value = line["gitdir:".Length..].Trim ();
        // A relative gitdir is resolved against the file's folder. An absolute one replaces that
        // folder entirely in Path.Combine.
        return Path.GetFullPath (Path.Combine (Path.GetDirectoryName (dotGitFile)!, value));
    }

    /// Linked worktrees share their config with the main repository named in their own commondir file.
    static string CommonGitDir (string gitDir)
    {
        var commondir = Path.Combine (gitDir, "commondir");
        if (!File.Exists (commondir))
            return gitDir;
        // A relative commondir is resolved against the git dir itself.
        return Path.GetFullPath (Path.Combine (gitDir, File.ReadAllText (commondir).Trim ()));
    }

    /// Resolves the wire's relative path against Root and refuses anything that
    /// escapes the tree (absolute paths, ..) or passes through a symbolic link.
    public string Resolve (string path)
    {
        if (path is null)
            throw new RemoteFailure ("bad_request", "path required");
        if (Path.IsPathRooted (path))
            throw new RemoteFailure ("bad_request", "path must be relative to the root: " + path);

        // GetFullPath collapses "..", so "a/../../x" resolves beside Root and fails the check
        // below.
        var full = Path.TrimEndingDirectorySeparator (Path.GetFullPath (Path.Combine (Root, path)));
        // The separator in the prefix keeps siblings out: "/srv/docs2/a" does not start with
        // "/srv/docs/". The comparison is ordinal, so case matters.
        if (full != Root && !full.StartsWith (Root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new RemoteFailure ("outside_root", "path outside root: " + path);

        var current = Root;
        // Each existing component is checked, so a link anywhere along the path is refused, not
        // only one at the end.
        foreach (var part in full[Root.Length..].Split (Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine (current, part);
            var info = new FileInfo (current);
            if (!info.Exists && !Directory.Exists (current))
                break; // remaining parts do not exist either; no link there to refuse

            if (IsLink (info))
                throw new RemoteFailure ("link", "symbolic links are not followed: " + path);
        }
        return full;
    }

    string ResolveNotRoot (string path)
    {
        var full = Resolve (path);
        // Delete, move, create and mkdir all refuse the root itself.
        if (full == Root)
            throw new RemoteFailure ("bad_request", "the root itself cannot be changed");
        return full;
    }

    /// The requested path for a create/mkdir/move: resolved like any other, but must not exist yet.
    string ResolveNew (string path)
    {
        var full = ResolveNotRoot (path);
        if (File.Exists (full) || Directory.Exists (full))
            throw new RemoteFailure ("exists", "already exists: " + path);
        return full;
    }

    FileInfo ExistingFile (string path)
    {
        var file = new FileInfo (Resolve (path));
        if (!file.Exists)
            throw Directory.Exists (file.FullName)
                ? new RemoteFailure ("bad_request", "is a folder: " + path)
                : new RemoteFailure ("not_found", "not found: " + path);
        return file;
    }

    /// Missing path and file-where-folder-expected are different faults to the client.
    static RemoteFailure NotFoundOrNotFolder (string full, string path) =>
        File.Exists (full) ? new RemoteFailure ("bad_request", "is a file: " + path) : new RemoteFailure ("not_found", "not found: " + path);

    /// <summary>
    /// Expects a path under Root. It drops Root and one separator, then uses "/" on every host.
    /// </summary>
    string Relative (string full) => full == Root ? "" : full[(Root.Length + 1)..].Replace (Path.DirectorySeparatorChar, '/');

    /// Size and last write time of the file.
    public static string StampOf (FileInfo file) => file.Length + "-" + file.LastWriteTimeUtc.Ticks;

    /// Any symbolic link or junction, wherever it points.
    static bool IsLink (FileSystemInfo info) => info.LinkTarget is not null;

    RemoteEntry ToEntry (FileSystemInfo info)
    {
        var entry = new RemoteEntry { Name = info.Name, Path = Relative (info.FullName), IsFolder = info is DirectoryInfo };
        if (info is FileInfo file)
        {
            entry.Size = file.Length;
            try
            {
                // With rethrow, an unreadable file is reported in Unreadable instead of quietly as
                // not text.
                entry.IsText = LooksLikeText (file.FullName, rethrow: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                entry.Unreadable = e.Message;
            }
        }
        return entry;
    }

    /// With rethrow, throws when the file cannot be read at all (permissions, gone); otherwise such a file is not text.
    static bool LooksLikeText (string file, bool rethrow = false)
    {
        try
        {
            using var stream = File.OpenRead (file);
            var buffer = new byte[SniffBytes];
            // A single Read may return fewer bytes than requested. The sniff uses only what came
            // back, and an empty file sniffs zero bytes.
            var count = stream.Read (buffer, 0, buffer.Length);
            return TextDecoding.LooksLikeText (buffer.AsSpan (0, count));
        }
        catch (Exception) when (!rethrow)
        {
            return false;
        }
    }

    /// Files only, recursively; links and skipped folder names left out.
    /// File paths in ordinal order (not the platform's directory order) so the same folder is found on any host.
    static IEnumerable<string> FilesUnder (string dir, HashSet<string> skip)
    {
        List<FileSystemInfo> entries;
        try
        {
            // Listed and sorted inside the try, since an iterator cannot yield inside a try with a
            // catch. A folder that refuses listing yields nothing.
            entries = new DirectoryInfo (dir).EnumerateFileSystemInfos ().OrderBy (c => c.Name, StringComparer.Ordinal).ToList ();
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var entry in entries)
        {
            // Links are dropped before the folder check, so a linked folder is never descended.
            if (IsLink (entry))
                continue;

            if (entry is DirectoryInfo)
            {
                if (skip.Contains (entry.Name))
                    continue;
                foreach (var nested in FilesUnder (entry.FullName, skip))
                    yield return nested;
            }
            else
                yield return entry.FullName;
        }
    }

    /// Lines of a decoded file; nothing when the file is unreadable, gone or not text. The whole file is decoded
    /// inside the try, since an iterator cannot yield a value inside a try with a catch; StringReader steps
    /// through the text afterwards.
    static IEnumerable<string> DecodedLinesOrNothing (string file, Func<string, byte[], DecodedText?> decode)
    {
        DecodedText decoded;
        try
        {
            // The caller's decoder decides what counts as text, so extension rules apply to search
            // as they do to reads.
            var text = decode (file, File.ReadAllBytes (file));
            // Null means the file is not text at all: nothing to enumerate.
            if (text is null)
                yield break;
            decoded = text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            yield break; // file disappeared or unreadable, skip.
        }

        using var reader = new StringReader (decoded.Text);
        string? line;
        while ((line = reader.ReadLine ()) is not null)
            yield return line;
    }
}
