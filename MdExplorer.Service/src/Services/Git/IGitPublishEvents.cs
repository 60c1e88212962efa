namespace MdExplorer.Services.Git;

/// <summary>
/// Told around a push and after a failed pull: what BeforePushAsync returns is handed back to
/// AfterPush with the push's outcome.
/// </summary>
public interface IGitPublishEvents
{
    Task<object?> BeforePushAsync(string repositoryPath, string remoteName, string branchName, CancellationToken ct);

    void AfterPush(object? before, bool ok);

    Task PullFailedAsync(string repositoryPath, CancellationToken ct);
}
