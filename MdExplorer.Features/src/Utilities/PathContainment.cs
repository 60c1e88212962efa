namespace MdExplorer.Features.Utilities;

/// Whether a path lies in a folder, with the file system's case rule.
public static class PathContainment
{
    public static StringComparison Comparison { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// True for the folder itself and anything under it.
    public static bool IsInside(string folder, string path) => RelativeOrNull(folder, path) != null;

    /// The path relative to the folder ("." for the folder itself), or null when it lies outside.
    public static string? RelativeOrNull(string folder, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (string.Equals(root, full, Comparison)) return ".";
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, Comparison) ? full[prefix.Length..] : null;
    }
}
