/*
 * Describes the outcome of an edit to a Markdown document: applied with new content and a line
 * range, a conflict carrying the current fragment, or an invalid range with an error. Each factory
 * sets only the properties of its own status and leaves the rest at default.
 */
namespace MdExplorer.Features.Services.SourceMapping;

public sealed class MarkdownEdit
{
    /// <summary>
    /// Private, so instances come only from the three factories below.
    /// </summary>
    private MarkdownEdit()
    {
    }

    public MarkdownEditStatus Status { get; private set; }
    public string? NewContent { get; private set; }
    public int FirstLine { get; private set; }
    public int LastLine { get; private set; }
    public string? CurrentFragment { get; private set; }
    public string? Error { get; private set; }

    internal static MarkdownEdit Applied(string content, int firstLine, int lastLine)
    {
        return new MarkdownEdit
        {
            Status = MarkdownEditStatus.Applied,
            NewContent = content,
            FirstLine = firstLine,
            LastLine = lastLine
        };
    }

    internal static MarkdownEdit Conflict(string currentFragment)
    {
        return new MarkdownEdit
        {
            Status = MarkdownEditStatus.Conflict,
            CurrentFragment = currentFragment
        };
    }

    internal static MarkdownEdit Invalid(string error)
    {
        return new MarkdownEdit
        {
            Status = MarkdownEditStatus.InvalidRange,
            Error = error
        };
    }
}
