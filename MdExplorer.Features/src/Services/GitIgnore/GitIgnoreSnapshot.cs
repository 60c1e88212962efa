using System.IO;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.GitIgnore;

/// <summary>
/// What one repository ignores, taken once: the ignored directories and files as full paths.
/// A folder that is not a repository, or that its repository ignores as a whole, has IsGit false
/// and hides nothing.
/// </summary>
public sealed class GitIgnoreSnapshot
{
    private readonly HashSet<string> _dirs;
    private readonly HashSet<string> _files;

    public GitIgnoreSnapshot(string projectPath, bool isGit, IEnumerable<string> dirs, IEnumerable<string> files)
    {
        // Trailing separators are dropped, so "C:\src\" and "C:\src" match. The climb in IsIgnored
        // compares lengths and depends on this.
        ProjectPath = Trim(projectPath);
        IsGit = isGit;

        // Same case rule as the containment check, so a path matches the way the file system compares it.
        var comparer = PathContainment.Comparison == StringComparison.Ordinal
            ? StringComparer.Ordinal
            : StringComparer.OrdinalIgnoreCase;
        _dirs = new HashSet<string>(dirs.Select(Trim), comparer);
        _files = new HashSet<string>(files.Select(Trim), comparer);
    }

    public string ProjectPath { get; }

    public bool IsGit { get; }

    public IReadOnlyCollection<string> IgnoredDirectories => _dirs;

    public IReadOnlyCollection<string> IgnoredFiles => _files;

    public bool IsIgnored(string fullPath)
    {
        // Outside a repository, or with an empty path, nothing is hidden.
        if (!IsGit || string.IsNullOrEmpty(fullPath)) return false;

        var path = Trim(Path.GetFullPath(fullPath));
        if (_files.Contains(path)) return true;

        // Anything inside an ignored directory is ignored: climb up to the project folder, no further.
        for (var dir = path; dir != null && dir.Length >= ProjectPath.Length; dir = Path.GetDirectoryName(dir))
        {
            if (_dirs.Contains(dir)) return true;
            // The climb stops at the project folder. An ignored directory above the project never
            // hides anything inside it.
            if (dir.Length == ProjectPath.Length) break;
        }

        return false;
    }

    private static string Trim(string p) =>
        p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
