using Markdig;
using MdExplorer.Abstractions.Models;

namespace MdExplorer.Features.Services.SourceMapping;

/// <summary>The server's answer to "may this block be moved": either the finished new text of the file, or the
/// reason the move is not allowed. The client only applies <see cref="NewText" /> — it never decides whether a move
/// is safe, and never recomputes the text (which would need the server's pipeline anyway).</summary>
public sealed record ListItemMovePlan(
    ListItemMovePlanStatus Status,
    string? NewText,
    ListItemMoveRefusal? Refusal,
    string? Detail)
{
    /// <summary>
    /// Null for every status but Ready, because only a Ready plan carries NewText.
    /// </summary>
    public string? NewSourceHash => NewText is not null ? MarkdownFileEditor.SourceHash(NewText) : null;
}

/// <summary>Plans a block move for the client: the stateless equivalent of <see cref="ListItemReorderer.Move" /> at the
/// HTTP boundary.</summary>
public static class ListItemMovePlanner
{
    public static ListItemMovePlan Plan(string text, string expectedSourceHash, int itemLine, int toIndex, MarkdownPipeline pipeline)
    {
        // Never write from text that is no longer on disk.
        if (!string.Equals(MarkdownFileEditor.SourceHash(text), expectedSourceHash, System.StringComparison.OrdinalIgnoreCase))
        {
            return new ListItemMovePlan(ListItemMovePlanStatus.DocumentChanged, null, null, null);
        }

        var move = ListItemReorderer.Move(text, itemLine, toIndex, pipeline);
        if (move.Applied)
        {
            return new ListItemMovePlan(ListItemMovePlanStatus.Ready, move.NewText, null, null);
        }

        // A non-applied move is either NoChange, which keeps only its detail, or Refused, which
        // keeps the refusal reason as well.
        return move.NoChange
            ? new ListItemMovePlan(ListItemMovePlanStatus.NoChange, null, null, move.Detail)
            : new ListItemMovePlan(ListItemMovePlanStatus.Refused, null, move.Refusal, move.Detail);
    }
}
