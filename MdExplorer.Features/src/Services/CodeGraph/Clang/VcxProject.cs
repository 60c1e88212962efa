namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// One Visual C++ project file, parsed just far enough to feed Clang.
/// </summary>
public sealed class VcxProject
{
    /// <summary>
    /// Scalar properties are set once while parsing. The collections below start empty and are
    /// filled afterwards. Paths are keyed by ClangCompileCommands.PathComparer, and UnknownMacros
    /// is sorted and compared case-insensitively.
    /// </summary>
    public string File { get; init; }
    public string Configuration { get; init; }
    public IReadOnlyList<string> Configurations { get; init; }

    /// <summary>Source files of the project, each with its Clang options.</summary>
    public Dictionary<string, string[]> Sources { get; } = new(ClangCompileCommands.PathComparer);

    /// <summary>Header files of the project.</summary>
    public HashSet<string> Headers { get; } = new(ClangCompileCommands.PathComparer);

    /// <summary>Projects this project references.</summary>
    public List<string> References { get; } = new();

    /// <summary>Options for the project's headers.</summary>
    public string[] HeaderOptions { get; set; }

    /// <summary>Macros the project uses that could not be resolved.</summary>
    public SortedSet<string> UnknownMacros { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Problems to report to the user.</summary>
    public List<string> Problems { get; } = new();
}
