/*
 * Builds the set of absolute folder paths tagged "program" in a project's .development.yml and
 * answers whether a folder is one of them. Load reads that file and hands its folders to From. If
 * the file is absent, the set is empty. From keeps only entries that have a path and the tag,
 * resolves them under the project root, and drops any that resolve to the root itself. All paths
 * go through Normalize and are compared case-insensitively, so lookups match regardless of casing
 * or a trailing separator.
 */
using System.Security.Cryptography;
using MdExplorer.Service.Models;
using MdExplorer.Utilities;

namespace MdExplorer.Service.Services;

/// <summary>
/// Cartelle riservate ai programmi: tag <c>program</c> in .development.yml.
/// </summary>
public sealed class ProgramFolders
{
    private const string ProgramTag = "program";

    private readonly HashSet<string> _paths;

    private ProgramFolders(HashSet<string> paths)
    {
        _paths = paths;
    }

    public IReadOnlyCollection<string> Paths => _paths;

    public static ProgramFolders From(string projectPath, IEnumerable<DevelopmentFolder> folders)
    {
        var project = Normalize(projectPath);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null folder list is treated as empty, which gives an empty set.
        foreach (var folder in folders ?? Enumerable.Empty<DevelopmentFolder>())
        {
            if (string.IsNullOrWhiteSpace(folder?.Path) || folder.Tags == null)
            {
                continue;
            }

            if (!folder.Tags.Contains(ProgramTag, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both slash kinds become the platform separator and outer separators are trimmed, so
            // "/tools/" becomes "tools". Without the leading trim, a rooted second argument would
            // make Path.Combine ignore projectPath.
            var relative = folder.Path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .Trim(Path.DirectorySeparatorChar);
            var full = Normalize(Path.Combine(projectPath, relative));

            // Entries such as "." resolve to the project root and are skipped, so the whole
            // project is never marked as a program folder.
            if (!full.Equals(project, StringComparison.OrdinalIgnoreCase))
            {
                paths.Add(full);
            }
        }

        return new ProgramFolders(paths);
    }

    public static ProgramFolders Load(string projectPath)
    {
        var ymlPath = Path.Combine(projectPath, ".development.yml");

        if (!File.Exists(ymlPath))
        {
            return From(projectPath, null);
        }

        return From(projectPath, DevelopmentConfigFile.Config(ymlPath)?.Folders);
    }

    public bool IsProgram(string folder)
    {
        return _paths.Contains(Normalize(folder));
    }

    /// <summary>
    /// Una cartella di programma si mostra anche senza Markdown,
    /// purché contenga qualche file.
    /// </summary>
    public bool ShowsWithoutMarkdown(string folder, string projectPath, FoldersIgnoreService foldersIgnore)
    {
        return IsProgram(folder) && FolderRevealableContent.HasAnyFile(folder, projectPath, foldersIgnore);
    }

    private static string Normalize(string path)
    {
        // Relative input resolves against the current directory, and trailing separators are
        // removed so "x\tools\" and "x\tools" compare equal.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

}
