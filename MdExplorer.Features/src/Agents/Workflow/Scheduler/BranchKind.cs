namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// What a branch under the ramification folder is FOR — and therefore whether the
/// coordinator should prepare it, or leave it where it is.
///
/// Most branches are rounds: the coordinator makes the item, the worker runs it, and
/// what comes back is taken up. Some are not that at all: the title bar of a family is a
/// branch the rounds hang their work on instead of on whichever round came before, so
/// that NOTHING moves off it when a round appears — work in progress is real work, and
/// body pointers and recorded paths on it are as live as on any other round's item.
///
/// The difference is the `kind` the writer puts in the file. An file without one is read
/// as a round, which is what every branch written before this change was.
/// </summary>
public static class BranchKind
{
    /// <summary>
    /// These words are what Write stores under «kind» and what IsKnown compares, case-sensitively.
    /// Renaming one leaves files already written holding a word that is no longer known.
    /// </summary>
    public const string Round = "giro";

    public const string Project = "progetto";

    public const string TitleBar = "title-bar";

    public static bool IsKnown(string? kind) => kind == Round || kind == Project || kind == TitleBar;
}
