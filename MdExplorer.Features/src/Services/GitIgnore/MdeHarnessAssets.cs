namespace MdExplorer.Features.Services.GitIgnore;

/// <summary>
/// The agent assets MDE writes into a folder it opens: entries whose name starts with a reserved
/// prefix, under one of the folders the assistants read.
///
/// Nothing is excluded by a file being there: the rule is the folder and its reserved prefix.
/// DR-156: other files under .github/.claude/.opencode/.codex belong to the project and are not
/// treated as MDE's.
/// </summary>
public static class MdeHarnessAssets
{
    /// <summary>The folders where the assistants keep their agents, hooks and commands. DR-156.</summary>
    public static readonly string[] HarnessRoots = { ".github", ".claude", ".opencode", ".codex" };

    /// <summary>
    /// Prefix that marks an MDE asset, at any depth under one of the roots.
    /// </summary>
    private const string AssetPrefix = "mde-";

    /// <summary>
    /// True when <paramref name="fullPath"/> is an MDE agent asset inside <paramref name="projectPath"/>.
    /// The comparison stays under <c>Path.GetRelativePath</c>: a textual prefix would match a
    /// sibling folder ('/app/.github-copy'), and climbing with '..' would cross the boundary.
    /// </summary>
    /// <example>
    /// <code>
    /// MdeHarnessAssets.IsInside(@"C:\src\app\.github\mde-tester.agent.md", @"C:\src\app"); // true
    /// MdeHarnessAssets.IsInside(@"C:\src\app\.github\workflows\ci.yml", @"C:\src\app");    // false
    /// </code>
    /// </example>
    public static bool IsInside(string fullPath, string projectPath)
    {
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(projectPath)) return false;

        var relative = Path.GetRelativePath(projectPath, fullPath);
        // GetRelativePath returns the target itself when there is no common root, such as another
        // drive. That rooted result is refused just like a path that climbs with "..".
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return false;

        var parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                   StringSplitOptions.RemoveEmptyEntries);
        // A root folder plus at least one entry under it is required. ".github" on its own is
        // never an asset.
        if (parts.Length < 2) return false;
        // Root names match regardless of case.
        if (!HarnessRoots.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) return false;

        // Any segment below the root may carry the prefix: ".claude/mde-x/readme.md" and
        // ".claude/agents/mde-a.md" both count.
        return parts.Skip(1).Any(p => p.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase));
    }
}
