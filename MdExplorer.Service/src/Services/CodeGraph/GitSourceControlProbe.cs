/*
 * Reads a folder's git state through the native runner. "rev-parse HEAD" runs first, and if it
 * fails the probe stops with Kind "unknown" (exit code -9999) or "none". Only inside a repository
 * with commits does it ask for the last commit touching the folder, the branch and the status. A
 * failure in any of these three later commands just leaves its field null, or 0 for changes.
 */
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Services.Git;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Lo stato git di una cartella, letto con <c>INativeGitRunner</c>: il commit corrente, l'ultimo
/// che ha toccato la cartella, il ramo e quanti file sono cambiati e non ancora committati.</summary>
public sealed class GitSourceControlProbe : ISourceControlProbe
{
    private readonly INativeGitRunner _git;

    public GitSourceControlProbe(INativeGitRunner git) => _git = git;

    public async Task<SourceControlInfo> ProbeAsync(string folderAbsolute, CancellationToken ct = default)
    {
        var head = await _git.RunAsync(folderAbsolute, new[] { "rev-parse", "HEAD" }, ct);
        if (!head.Ok)
        {
            // -9999: il runner non ha trovato git.
            return new SourceControlInfo
            {
                Kind = head.ExitCode == -9999 ? "unknown" : "none",
                Note = head.ExitCode == -9999
                    ? UiText.Say("git non installato", "git is not installed")
                    : UiText.Say("la cartella non sta in un repository git con dei commit", "the folder is not in a git repository with commits"),
            };
        }

        // The "--" "." pathspec limits the log to the folder itself; empty output, for a folder
        // with no committed files, gives a null FolderRevision.
        var folder = await _git.RunAsync(folderAbsolute, new[] { "log", "-1", "--format=%H", "--", "." }, ct);
        // On a detached HEAD git prints "HEAD" here, and that is stored as the branch.
        var branch = await _git.RunAsync(folderAbsolute, new[] { "rev-parse", "--abbrev-ref", "HEAD" }, ct);
        // Each porcelain line is one changed or untracked file under the folder, so LocalChanges
        // is the count of non-empty lines.
        var status = await _git.RunAsync(folderAbsolute, new[] { "status", "--porcelain", "--untracked-files=all", "--", "." }, ct);
        return new SourceControlInfo
        {
            Kind = "git",
            Revision = head.Stdout.Trim(),
            FolderRevision = folder.Ok && folder.Stdout.Trim().Length > 0 ? folder.Stdout.Trim() : null,
            Branch = branch.Ok ? branch.Stdout.Trim() : null,
            LocalChanges = status.Ok ? status.Stdout.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length : 0,
        };
    }
}
