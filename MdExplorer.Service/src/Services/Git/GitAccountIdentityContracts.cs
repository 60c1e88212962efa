namespace MdExplorer.Services.Git;

/// <summary>How the git author of a repository came out against the account of its origin remote.</summary>
public enum AccountIdentityOutcome { NotApplicable, AlreadyChecked, NoCredential, Unavailable, Matched, Updated, Failed }

/// <summary>Keeps the git author of a repository (and of a project's submodules) aligned with its account.</summary>
public interface IGitAccountIdentityService
{
    Task<AccountIdentityResult> EnsureAsync(string repositoryPath, CancellationToken ct = default);

    Task<IReadOnlyList<string>> EnsureProjectAsync(string projectPath, CancellationToken ct = default);
}

/// <summary>The name and e-mail of the account a token belongs to, on the hosts it supports.</summary>
public interface IGitAccountProfileSource
{
    bool Supports(string host);

    Task<AccountProfile> FetchAsync(string host, string token, CancellationToken ct = default);
}
