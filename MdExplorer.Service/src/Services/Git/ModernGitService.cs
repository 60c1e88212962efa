/*
 * Reads the branch a repository's HEAD is on and its tip commit in process, then returns an
 * already completed task because no work is asynchronous.
 */
using LibGit2Sharp;
using MdExplorer.Services.Git.Interfaces;

namespace MdExplorer.Services.Git;

/// <see cref="IModernGitService"/> over LibGit2Sharp.
public sealed class ModernGitService : IModernGitService
{
    public Task<GitBranchInfo?> GetCurrentBranchAsync(string repositoryPath)
    {
        // A folder that is not a repository gives null before any Repository is opened.
        if (!Repository.IsValid(repositoryPath)) return Task.FromResult<GitBranchInfo?>(null);
        using var repository = new Repository(repositoryPath);
        return Task.FromResult<GitBranchInfo?>(new GitBranchInfo(repository.Head.FriendlyName, repository.Head.Tip?.Sha));
    }
}
