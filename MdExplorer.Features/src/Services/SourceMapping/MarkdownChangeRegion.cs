/*
 * Describes one changed span between the old and new line arrays, using 0-based line indices where
 * -1 marks an absent side or line; Kind follows from which sides exist.
 */
using System.Collections.Generic;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MdExplorer.Features.Services.SourceMapping;

public sealed class MarkdownChangeRegion
{
    public int OldStart { get; set; } = -1;
    public int OldEnd { get; set; } = -1;
    public int NewStart { get; set; } = -1;
    public int NewEnd { get; set; } = -1;
    public bool ListItems { get; set; }
    public List<int> OldItemLines { get; set; } = new();
    public List<int> NewItemLines { get; set; } = new();
    public int NewBefore { get; set; } = -1;
    public int NewAfterItem { get; set; } = -1;

    public bool HasOld => OldStart >= 0;
    public bool HasNew => NewStart >= 0;
    /// <summary>
    /// Both sides give "changed" and only old gives "removed"; only new, or neither side, gives
    /// "added".
    /// </summary>
    public string Kind => HasOld ? HasNew ? "changed" : "removed" : "added";
}
