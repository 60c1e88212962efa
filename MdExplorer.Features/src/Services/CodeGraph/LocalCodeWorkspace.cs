/*
 * Presents the files under one local folder as sorted, slash-separated logical paths, optionally
 * under a prefix, and reads or searches them line by line by those paths. Files walks the tree
 * once and caches the list; Read, Source and both grep methods map a logical path back to disk
 * through Absolute, which undoes what Logical built.
 */
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Workspace over a local folder, an implementation of <see cref="ICodeWorkspace"/>.
///
/// It only reads files, enumerates them and greps them; it never writes them.
/// </summary>
public sealed class LocalCodeWorkspace : ICodeWorkspace
{
    private readonly string _folder;
    private readonly string _prefix;
    private readonly IReadOnlyDictionary<string, string>? _encodings;
    private readonly ISet<string> _skip;
    /// <summary>
    /// Filled by the first Files call and returned as is afterwards, so files added later are not
    /// seen.
    /// </summary>
    private List<string>? _files;

    public LocalCodeWorkspace(
        string folder,
        string prefix = null,
        IReadOnlyDictionary<string, string>? extensionEncodings = null,
        IEnumerable<string>? skipFolders = null)
    {
        _folder = Path.GetFullPath(folder ?? throw new ArgumentNullException(nameof(folder)));
        _prefix = (prefix ?? string.Empty).Replace('\\', '/').Trim('/');
        _encodings = extensionEncodings;
        // Entries match a folder's own name at any depth, ignoring case; the root folder itself is
        // never skipped.
        _skip = new HashSet<string>(
            skipFolders ?? new[] { ".git", ".svn", ".mde-code", ".mde-languages", ".md",
                                   "node_modules", "bin", "obj", "target" },
            StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<string> Files()
    {
        if (_files is not null) return _files;

        var found = new List<string>();
        var pending = new Stack<string>();
        pending.Push(_folder);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(dir))
                found.Add(Logical(file));
            foreach (var sub in Directory.EnumerateDirectories(dir))
                if (!_skip.Contains(Path.GetFileName(sub))) pending.Push(sub);
        }
        // The stack walk's order depends on the file system, and the ordinal sort makes the list
        // the same on every run.
        found.Sort(StringComparer.Ordinal);
        return _files = found;
    }

    private string Logical(string absolute)
    {
        var relative = Path.GetRelativePath(_folder, absolute).Replace('\\', '/');
        // With prefix "src", the file sub\a.cs under the folder becomes "src/sub/a.cs".
        return _prefix.Length == 0 ? relative : _prefix + "/" + relative;
    }

    private string Absolute(string logical)
    {
        // A logical path must start with the prefix and a slash; "src/sub/a.cs" gives "sub/a.cs",
        // while "srcx/a.cs" throws.
        var relative = _prefix.Length == 0
            ? logical
            : logical.StartsWith(_prefix + "/", StringComparison.Ordinal)
                ? logical[(_prefix.Length + 1)..]
                : throw new ArgumentException(UiText.Say(logical + ": non sta in " + _prefix, logical + ": not inside " + _prefix));
        return Path.Combine(_folder, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    public string Read(string logicalPath) => CodeSourceText.Read(Absolute(logicalPath), _encodings);

    public CodeSourceFile Source(string logicalPath) => new(Absolute(logicalPath), logicalPath);

    public IEnumerable<(string File, int Line, string Text)> Grep(Regex pattern, IReadOnlyCollection<string> extensions)
    {
        // Path.GetExtension keeps the dot, so extensions must be given as ".cs", not "cs".
        foreach (var file in Files().Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
        {
            var line = 0;
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF files; line numbers
            // start at 1.
            foreach (var raw in Read(file).Split('\n'))
            {
                line++;
                if (pattern.IsMatch(raw.TrimEnd('\r'))) yield return (file, line, raw.TrimEnd('\r'));
            }
        }
    }

    public IEnumerable<(int Pattern, string File, int Line, string Text)> GrepMany(
        IReadOnlyList<Regex> patterns, IReadOnlyCollection<string> extensions)
    {
        foreach (var file in Files().Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
        {
            var line = 0;
            foreach (var raw in Read(file).Split('\n'))
            {
                line++;
                var text = raw.TrimEnd('\r');
                // A line matching several patterns is yielded once per pattern, tagged with that
                // pattern's index.
                for (var p = 0; p < patterns.Count; p++)
                    if (patterns[p].IsMatch(text)) yield return (p, file, line, text);
            }
        }
    }
}
