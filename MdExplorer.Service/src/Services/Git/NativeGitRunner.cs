using System.Diagnostics;
using System.Text;

namespace MdExplorer.Services.Git;

/// One run of the git program.
public sealed record GitResult(int ExitCode, string Stdout, string Stderr, bool TimedOut = false)
{
    public bool Ok => ExitCode == 0 && !TimedOut;

    /// What went wrong, in one line: git's own message, or its exit code.
    public string Describe() => TimedOut ? "git timed out"
        : !string.IsNullOrWhiteSpace(Stderr) ? Stderr.Trim()
        : $"git exited with {ExitCode}";

    /// The same line, under the name the transport's callers read.
    public string Error => Describe();
}

/// Runs the git program installed on this machine in a folder.
public interface INativeGitRunner
{
    Task<GitResult> RunAsync(string workingDirectory, IEnumerable<string> args, CancellationToken ct = default, int timeoutMs = 120_000);
}

public sealed class NativeGitRunner : INativeGitRunner
{
    public async Task<GitResult> RunAsync(string workingDirectory, IEnumerable<string> args, CancellationToken ct = default, int timeoutMs = 120_000)
    {
        var psi = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Never a prompt: a run that needs credentials fails instead of waiting.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var process = Process.Start(psi)!;
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            return new GitResult(-1, "", "", TimedOut: true);
        }
        return new GitResult(process.ExitCode, await stdout, await stderr);
    }
}
