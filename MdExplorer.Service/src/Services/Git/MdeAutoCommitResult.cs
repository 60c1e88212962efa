using MdExplorer.Utilities;

namespace MdExplorer.Services.Git;

/// <summary>Why a commit of MDE's files was not made or not pushed; None when it was pushed.</summary>
public enum MdeCommitPending
{
    None,
    NothingToSave,
    NotARepository,
    MergeInProgress,
    NoIdentity,
    CommitFailed,
    NoUpstream,
    RemoteNotReachable,
    RemoteHasNews,
    UserCommitsToPublish,
    PushFailed,
    BeforePull,
    Error,
}

/// <summary>What the auto-commit did with one repository's batch of writes.</summary>
public sealed class MdeAutoCommitResult
{
    public string RepositoryRoot { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];
    public IReadOnlyList<MdeWhy> Reasons { get; init; } = [];
    public bool Committed { get; init; }
    public string CommitMessage { get; init; }
    public bool Pushed { get; init; }
    public MdeCommitPending PendingKind { get; init; }
    public string PendingDetail { get; init; }
    /// <summary>Files MDE wrote that are the user's: they go into the user's next commit.</summary>
    public IReadOnlyList<(string File, MdeWhy Why)> UserFiles { get; init; } = [];
    public IReadOnlyList<string> Notices { get; init; } = [];
}

/// <summary>The git operations the user runs through MDE, counted while they last: MDE's own
/// commits wait for them.</summary>
public static class UserGitActivity
{
    private static int _running;

    public static bool Busy => Volatile.Read(ref _running) > 0;
}
