namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>The names of the inline pages: the part of CodeInlinePages that the code roots use.</summary>
public static partial class CodeInlinePages
{
    /// <summary>Appended to the host's logical path to name the inline page.</summary>
    public const string Suffix = "#template";

    /// <summary>
    /// A null path is simply not inline, and the suffix must end the path exactly.
    /// </summary>
    public static bool IsInline(string logicalPath)
        => logicalPath != null && logicalPath.EndsWith(Suffix, StringComparison.Ordinal);

    /// <summary>
    /// "a.x#template" gives "a.x". A path without the suffix comes back unchanged.
    /// </summary>
    public static string HostOf(string path) => IsInline(path)
        ? path[..^Suffix.Length]
        : path;

    public static string PathOf(string hostLogicalPath) => hostLogicalPath + Suffix;
}
