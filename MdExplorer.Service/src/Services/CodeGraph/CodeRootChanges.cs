using System.Collections.Generic;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Changes found under one doc root, each mapped to the absolute
/// filesystem path of the file on disk.
/// </summary>
public sealed class CodeRootChanges
{
    public string? Alias { get; init; }
    public bool IsGit { get; init; }
    public string? Branch { get; init; }


    /// <summary>
    /// Append a batch of resolved per-file changes and return <c>this</c>
    /// so callers can chain. Each <paramref name="files"/> entry is
    /// <c>(status, absolutePath)</c>.
    /// </summary>
    public CodeRootChanges With(IEnumerable<(string Status, string AbsPath)> files)
    {
        // Appends in order without removing duplicates; a null batch makes AddRange throw
        // ArgumentNullException.
        Files.AddRange(files);
        return this;
    }

    /// <summary>
    /// Starts empty and is never null; only the reference is fixed, so entries can still be added.
    /// </summary>
    public List<(string Status, string AbsPath)> Files { get; } = new();
}
