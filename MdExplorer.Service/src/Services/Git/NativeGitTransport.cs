using System.Diagnostics;
using System.Text;

namespace MdExplorer.Services.Git;

/// What the credential helpers configured for git hold for a remote address.
public sealed record GitCredential(bool Found, string? Username, string? Password, string? Error);

/// The git runs that talk to a remote: they go over the network and may need credentials.
public interface INativeGitTransport
{
    Task<GitResult> FetchAsync(string repositoryPath, string remote, CancellationToken ct = default);

    /// Pushes the branch to the same name on the remote and makes it the branch's upstream.
    Task<GitResult> PushAsync(string repositoryPath, string remote, string branch, CancellationToken ct = default);

    /// The remote's branches, one "<sha>\trefs/heads/<name>" line each.
    Task<GitResult> LsRemoteAsync(string repositoryPath, string remote, CancellationToken ct = default);

    Task<GitCredential> LookupCredentialAsync(string url, string? username, string repositoryPath, CancellationToken ct = default);
}

/// The transport over the installed git program; credentials come from git's own helpers, never a prompt.
public sealed class NativeGitTransport(INativeGitRunner git) : INativeGitTransport
{
    public Task<GitResult> FetchAsync(string repositoryPath, string remote, CancellationToken ct = default)
        => git.RunAsync(repositoryPath, ["fetch", remote], ct);

    public Task<GitResult> PushAsync(string repositoryPath, string remote, string branch, CancellationToken ct = default)
        => git.RunAsync(repositoryPath, ["push", "--set-upstream", remote, $"refs/heads/{branch}:refs/heads/{branch}"], ct);

    public Task<GitResult> LsRemoteAsync(string repositoryPath, string remote, CancellationToken ct = default)
        => git.RunAsync(repositoryPath, ["ls-remote", "--heads", remote], ct);

    public async Task<GitCredential> LookupCredentialAsync(string url, string? username, string repositoryPath, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            return new GitCredential(false, null, null, $"{url}: no credential for this kind of address");
        var query = new StringBuilder($"protocol={uri.Scheme}\nhost={uri.Authority}\npath={uri.AbsolutePath.TrimStart('/')}\n");
        if (!string.IsNullOrEmpty(username)) query.Append($"username={username}\n");
        var psi = new ProcessStartInfo("git")
        {
            WorkingDirectory = repositoryPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("credential");
        psi.ArgumentList.Add("fill");
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["GIT_ASKPASS"] = "";
        psi.Environment["SSH_ASKPASS"] = "";
        using var process = Process.Start(psi)!;
        await process.StandardInput.WriteAsync(query.Append('\n').ToString());
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        var fields = (await stdout).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
        return process.ExitCode == 0 && fields.TryGetValue("password", out var password)
            ? new GitCredential(true, fields.GetValueOrDefault("username"), password, null)
            : new GitCredential(false, null, null, (await stderr).Trim() is { Length: > 0 } e ? e : "no credential stored");
    }
}
