/*
 * Finds the project file a source belongs to by climbing from the source's folder, at most
 * MaxLevels folders and never past the optional ceiling, and returns it as a logical path. Of
 * drives the climb: C# and Visual Basic look for their one project extension, other languages go
 * through Pick, which tries the language's family before the rest. Folder listings come from an
 * injectable function, FilesOnDisk or CachedDisk's memoizing wrapper, and Logical turns the number
 * of folders climbed into as many logical segments dropped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Which project a source file belongs to, read off the disk: the nearest project file in the
/// folders above the source, named the way the graph names paths.
/// </summary>
public static class CodeProjectFiles
{
    /// <summary>Project file names of each language family: suffixes for .NET, whole names for the others.</summary>
    private static readonly string[] DotNet = { ".csproj", ".vbproj", ".fsproj" };
    /// <summary>
    /// Order inside a family is a priority: only the first name present is taken, so pom.xml wins
    /// over a Gradle file in the same folder, and build.gradle.kts wins over build.gradle.
    /// </summary>
    private static readonly string[] Jvm = { "pom.xml", "build.gradle.kts", "build.gradle" };
    private static readonly string[] Node = { "package.json" };
    private static readonly string[] Python = { "pyproject.toml", "setup.py" };

    /// <summary>
    /// Fallback order when the language has no family, and the order of the remaining families
    /// after its own.
    /// </summary>
    private static readonly string[][] General = { DotNet, Jvm, Node, Python };

    /// <summary>How many folders the walk looks at, the source's own included.</summary>
    public const int MaxLevels = 12;

    /// <summary>No project was found, or none that can be chosen.</summary>
    public const string None = "";

    /// <summary>
    /// The project file <paramref name="file"/> belongs to, as a logical path: the nearest folder
    /// above the source that holds one, looking at no more than <see cref="MaxLevels"/> folders and
    /// never above <paramref name="stopAt"/>.
    /// <c>null</c> when the file has no paths or its folder does not exist; <see cref="None"/> when
    /// no project was found or two in the same folder could not be told apart. It never invents a project.
    /// </summary>
    public static string Of(
        CodeSourceFile file,
        string languageId,
        string stopAt,
        System.Func<string, IReadOnlyList<string>> filesOf = null)
    {
        if (file?.AbsolutePath == null || file.LogicalPath == null)
            return null;

        // Full path first so the parent walk and the ceiling comparison work on absolute folders
        // even for relative input.
        var directory = Path.GetDirectoryName(Path.GetFullPath(file.AbsolutePath));
        filesOf ??= FilesOnDisk;
        // The source's own folder does not exist: there is nothing to walk.
        if (filesOf(directory) == null)
            return null;

        // The trailing separator is removed on both sides of the later comparison, so a ceiling
        // written with or without one still matches.
        var ceiling = string.IsNullOrEmpty(stopAt) ? null
            : Path.GetFullPath(stopAt).TrimEnd(Path.DirectorySeparatorChar);

        // Non-null only for csharp and visualbasic: then only that extension counts, so a .vbproj
        // beside a C# source is passed over and the climb goes on.
        var own = OwnExtension(languageId);
        var family = FamilyOf(languageId);

        var folder = directory;
        // up counts folders already looked at: with MaxLevels 12, the source's folder and eleven
        // parents. The loop also ends at the root, where GetDirectoryName gives null.
        for (var up = 0; folder != null && up < MaxLevels; folder = Path.GetDirectoryName(folder), up++)
        {
            // Sorting makes the choice independent of disk order: with B.csproj and A.csproj in
            // one folder, the C# path takes A.csproj.
            var names = (filesOf(folder) ?? System.Array.Empty<string>()).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();

            var undecided = false;
            // On the C# and Visual Basic path two matching files never stop the climb: the first
            // in sorted order wins and undecided stays false.
            var found = own != null
                ? names.FirstOrDefault(n => n.EndsWith(own, System.StringComparison.OrdinalIgnoreCase))
                : Pick(names, family, out undecided);

            if (found != null)
                return Logical(file.LogicalPath, up, found);
            // Two or more projects, neither decisive: no project is chosen.
            if (undecided)
                return None;

            // The extractor's root is a real ceiling: nothing above it was scanned.
            if (ceiling != null && string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), ceiling, System.StringComparison.OrdinalIgnoreCase))
                break;
        }
        // Reached when the levels run out, the root is passed, or the ceiling folder, which is
        // searched before the check, held nothing.
        return None;
    }

    /// <summary>
    /// General pick, one folder only: the language's own family first, then the others.
    /// <c>null</c> with <paramref name="undecided"/> set = two candidates that cannot be told
    /// apart (the caller stops); <c>null</c> alone = no project file here.
    /// </summary>
    private static string Pick(List<string> names, string[] family, out bool undecided)
    {
        undecided = false;

        // Arrays are compared by reference, which holds because FamilyOf returns these same static
        // arrays; for python the order is Python, .NET, JVM, Node.
        foreach (var those in family != null ? new[] { family }.Concat(General.Where(g => g != family)) : General)
        {
            // Only this branch can give more than one candidate, so undecided can only mean two or
            // more .NET project files in one folder; the other families take at most one.
            var candidates = those == DotNet
                // only whole-project files: Directory.Build.props is metadata, not a project
                ? names.Where(n => DotNet.Any(x => n.EndsWith(x, System.StringComparison.OrdinalIgnoreCase))).ToList()
                // the family's first name present, spelled exactly
                : those.Select(m => names.FirstOrDefault(n => string.Equals(n, m, System.StringComparison.OrdinalIgnoreCase)))
                       .Where(n => n != null).Take(1).ToList();

            if (candidates.Count == 1) return candidates[0];
            if (candidates.Count > 1) { undecided = true; return null; }
        }

        return null;
    }

    /// <summary>
    /// What one directory holds directly, as file names. Kept apart from the walk so a test can
    /// decide what is in each folder without writing anything there.
    /// <para>
    /// <c>null</c> means the folder does not exist. A folder that exists but cannot be read
    /// gives an empty list, like a folder that holds nothing.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> FilesOnDisk(string directory)
    {
        try
        {
            // File names only, since Pick compares bare names; a folder deleted between the two
            // calls raises DirectoryNotFoundException, an IOException, and so gives an empty list.
            return Directory.Exists(directory) ? Directory.GetFiles(directory).Select(Path.GetFileName).ToList() : null;
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// <see cref="FilesOnDisk"/> with a memory: the answer for one folder does not change while the
    /// tool runs, many sources of the same program sit in the same folder, and the upper folders of
    /// all of them are the same handful. One cache per load — not per file.
    /// </summary>
    public static System.Func<string, IReadOnlyList<string>> CachedDisk()
    {
        // Keys are ordinal, so differently cased spellings of one folder are cached apart; a null
        // answer is stored too, so a missing folder is not looked up again.
        var seen = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.Ordinal);
        return dir => seen.TryGetValue(dir, out var found) ? found : seen[dir] = FilesOnDisk(dir);
    }

    /// <summary>
    /// The project file's own family, keyed by the LANGUAGE, not derived back from the file's name.
    /// </summary>
    private static string OwnExtension(string languageId)
        => languageId switch { "visualbasic" => ".vbproj", "csharp" => ".csproj", _ => null };

    private static string[] FamilyOf(string languageId)
        => languageId switch
        {
            "java" or "kotlin" => Jvm,
            "typescript" or "javascript" => Node,
            "python" => Python,
            _ => null,
        };

    /// <summary>
    /// The project file, <paramref name="up"/> folders above the source, as the logical path the
    /// graph uses, e.g. <c>@core/app/App.Bl/App.Bl.vbproj</c>. A folder above the graph's root
    /// is written <c>..</c>.
    /// </summary>
    private static string Logical(string sourceLogicalPath, int up, string fileName)
    {
        var parts = CodeInlinePages.HostOf(sourceLogicalPath).Split('/').ToList();
        // Dropping the last segment leaves the folder the climb started in, which up = 0 keeps.
        parts.RemoveAt(parts.Count - 1);
        for (var i = 0; i < up; i++)
        {
            // One segment is dropped per level climbed, but never a '..' nor a lone leading '@'
            // root; past those, '..' is added. Example: a host path web/Page.cs with the project
            // two folders up gives [web], then [], then [..], and so ../P.csproj.
            if (parts.Count > 0 && parts[parts.Count - 1] != ".." && !(parts.Count == 1 && parts[0].StartsWith("@", System.StringComparison.Ordinal)))
                parts.RemoveAt(parts.Count - 1);
            else
                // parent directory not in the graph (e.g. project at repo root, source one level below)
                parts.Add("..");
        }
        parts.Add(fileName);
        return string.Join("/", parts);
    }
}
