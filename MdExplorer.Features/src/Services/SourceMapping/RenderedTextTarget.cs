using Markdig.Syntax.Inlines;

namespace MdExplorer.Features.Services.SourceMapping;

public sealed class RenderedTextTarget
{
    public int Line { get; set; }
    public int? Row { get; set; }
    public int? Column { get; set; }
}

/// <summary>One text run of the rendered window with its source-map attribution.</summary>
public sealed class RenderedRun
{
    public string Text { get; set; }
    public string Object { get; set; }
    public string[] Path { get; set; }
}

/// <summary>Outcome of a manual edit of a rendered text target. On Applied, NewContent is the edited
/// Markdown of the content; on Refused, Refusal + Detail carry the reason.</summary>
public sealed class RenderedTextEdit
{
    /// <summary>
    /// Instances come only from the factories below, so Status and the fields it implies always
    /// agree.
    /// </summary>
    private RenderedTextEdit() { }

    public RenderedTextEditStatus Status { get; private set; }
    public string NewContent { get; private set; }
    public RenderedTextRefusal Refusal { get; private set; }
    public string Detail { get; private set; }
    public bool BlockDeleted { get; private set; }

    internal static RenderedTextEdit Applied(string content)
        => new() { Status = RenderedTextEditStatus.Applied, NewContent = content };

    /// <summary>
    /// A deletion reports Applied; only BlockDeleted tells it apart from an edit.
    /// </summary>
    internal static RenderedTextEdit Deleted(string content)
        => new() { Status = RenderedTextEditStatus.Applied, NewContent = content, BlockDeleted = true };

    /// <summary>
    /// NewContent stays null here.
    /// </summary>
    internal static RenderedTextEdit NoChange()
        => new() { Status = RenderedTextEditStatus.NoChange };

    internal static RenderedTextEdit Refused(RenderedTextRefusal refusal, string detail)
        => new() { Status = RenderedTextEditStatus.Refused, Refusal = refusal, Detail = detail };
}
