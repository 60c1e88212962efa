using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

// What the reference resolution finds on disk, under the project, when a reference is not among the
// analysed sources: the compiled libraries to borrow, and the solutions that say which project a GUID is.
public abstract partial class RoslynExtractorBase
{
    private static readonly string[] SkippedFolders = [".git", ".mde-code", "node_modules", "obj"];

    /// <summary>Every .dll under the project (not under obj/, .git/, node_modules/), in path order.</summary>
    private static List<string> LibrariesOnDisk(string projectPath) =>
        FilesUnder(projectPath, "*.dll").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Every solution under the project, with the projects it names: GUID, resolved path, path as written.</summary>
    private static List<(string Key, List<(string Guid, string Path, string Origin)> Links)> CandidateProjects(string projectPath)
    {
        var solutions = new List<(string Key, List<(string Guid, string Path, string Origin)> Links)>();
        foreach (var solution in FilesUnder(projectPath, "*.sln").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try { solutions.Add((solution, VisualStudioSolution.Entries(solution))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return solutions;
    }

    private static IEnumerable<string> FilesUnder(string root, string pattern)
    {
        if (!Directory.Exists(root)) yield break;
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
        var folders = new Stack<string>([root]);
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            foreach (var file in Directory.EnumerateFiles(folder, pattern, options)) yield return file;
            foreach (var sub in Directory.EnumerateDirectories(folder, "*", options))
                if (!SkippedFolders.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase)) folders.Push(sub);
        }
    }

    /// <summary>Whether <paramref name="path"/> lies in <paramref name="directory"/> (a path ending in a separator) or below it.</summary>
    private static bool IsDirectoryMatch(string path, string directory) =>
        Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The tests that pick a compiled library to borrow for a reference.</summary>
internal static class LibraryBorrowing
{
    /// <summary>Whether the library file is the assembly: its name without .dll/.exe is the assembly name, in any case.</summary>
    public static bool IsLibrarySimilar(string fileName, string assemblyName) =>
        Path.GetExtension(fileName) is { } extension
        && (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
        && string.Equals(Path.GetFileNameWithoutExtension(fileName), assemblyName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a copy of a library at <paramref name="libraryPath"/> can stand for a reference of the project
    /// file: a built or shipped copy, not one of the intermediate copies under an obj/ folder.
    /// </summary>
    public static bool IsReferenceLocation(string projectFile, string libraryPath) =>
        !Path.GetFullPath(libraryPath).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Contains("obj", StringComparer.OrdinalIgnoreCase);
}
