/*
 * Result of a list item move: the new file text when it applies, otherwise a refusal reason with
 * detail, or a no-change marker.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using MdExplorer.Abstractions.Models;

namespace MdExplorer.Features.Services.SourceMapping;

public sealed record ListItemMove(
    string? NewText,
    ListItemMoveRefusal? Refusal,
    string? Detail,
    bool NoChange = false) // NewText is null when refused or when nothing would change
{
    public bool Applied => NewText is not null;

    public static ListItemMove Done(string text) => new(text, null, null);

    /// <summary>
    /// NewText stays null, so Applied is false; only NoChange tells this apart from a refusal.
    /// </summary>
    public static ListItemMove Unchanged() => new(null, null, "The item is already there.", true);

    public static ListItemMove Refused(ListItemMoveRefusal reason, string detail) =>
        new(null, reason, detail);
}
