namespace MdExplorer.Services.Git.Interfaces;

/// Git read in process (LibGit2Sharp): where a repository stands.
public interface IModernGitService
{
    /// The branch HEAD is on and its commit; null when the folder is no repository.
    Task<GitBranchInfo?> GetCurrentBranchAsync(string repositoryPath);
}

/// A branch by its short name, with the commit it points at (null on an unborn branch).
public sealed record GitBranchInfo(string Name, string? CommitHash);
