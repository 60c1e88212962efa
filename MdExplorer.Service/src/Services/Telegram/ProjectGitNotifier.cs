using System.Text;
using MdExplorer.Features.Services;
using MdExplorer.Services.Git;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// On a push it builds the commits summary and hands it to the project bot; on a failed pull it
/// reports the files in conflict. Everything it does is scoped by <see cref="FindProjectRoot"/> to
/// the project's repositories, so it is inert in any repository without the project keys file.
/// Every git call it makes is read-only.
/// </summary>
public sealed class ProjectGitNotifier : IGitPublishEvents
{
    // Caps keep one notification readable however large the push was.
    private const int MaxCommits = 10;

    private const int MaxFiles = 15;

    /// <summary>Directory steps allowed from the repository path up to the project root marker.</summary>
    private const int MaxLevels = 8;

    private readonly INativeGitRunner _git;
    private readonly ProjectBotService _bot;

    public ProjectGitNotifier(INativeGitRunner git, ProjectBotService bot)
    {
        _git = git;
        _bot = bot;
    }

    /// <summary>
    /// Counts the new commits while nothing has shipped yet. A read failure only yields no
    /// notification; it never blocks the publish.
    /// </summary>
    public async System.Threading.Tasks.Task<object?> BeforePushAsync(
        string repositoryPath, string remoteName, string branchName, System.Threading.CancellationToken ct)
    {
        // Null means the repository sits in no project, so a push from it produces no
        // notification.
        var root = FindProjectRoot(repositoryPath);
        if (root is null)
        {
            return null;
        }

        // Everything HEAD reaches that this remote has never seen.
        var range = new[] { "HEAD", "--not", "--remotes=" + remoteName };
        // The full count is taken here because the log below stops at MaxCommits; AfterPush
        // compares the two to decide on the trailing "…".
        var count = await _git.RunAsync(repositoryPath, new[] { "rev-list", "--count" }.Concat(range).ToArray(), ct);
        // A failed or unparsable count, or zero new commits, yields null, so AfterPush sends
        // nothing.
        if (!count.Ok || !int.TryParse(count.Stdout.Trim(), out var n) || n == 0)
        {
            return null;
        }

        var log = await _git.RunAsync(
            repositoryPath,
            new[] { "log", $"--max-count={MaxCommits}", "--format=%h %s" }.Concat(range).ToArray(),
            ct);
        // An empty branch name falls back to the current HEAD name, or "?" when that lookup fails.
        var branch = string.IsNullOrEmpty(branchName) ? await BranchAsync(repositoryPath, ct) : branchName;
        return new Pending(root, Label(root, repositoryPath), branch, await AuthorAsync(repositoryPath, ct),
            n, log.Ok ? Lines(log.Stdout) : Array.Empty<string>());
    }

    /// <summary>
    /// Only a Pending from BeforePushAsync and a successful push lead to a message; null or a
    /// failed push is ignored.
    /// </summary>
    public void AfterPush(object? before, bool ok)
    {
        if (!ok || before is not Pending p)
        {
            return;
        }

        var sb = new StringBuilder(UiText.Say(
            $"📤 {p.Author} ha pubblicato {p.Count} commit su {p.Branch} ({p.Repository})",
            $"📤 {p.Author} pushed {p.Count} commit(s) to {p.Branch} ({p.Repository})"));
        foreach (var c in p.Commits)
        {
            sb.Append("\n• ").Append(c);
        }

        // For example, 14 new commits list 10 lines, then "…".
        if (p.Count > p.Commits.Length)
        {
            sb.Append("\n…");
        }

        Send(p.ProjectRoot, sb.ToString());
    }

    public async System.Threading.Tasks.Task PullFailedAsync(string repositoryPath, System.Threading.CancellationToken ct)
    {
        var root = FindProjectRoot(repositoryPath);
        if (root is null)
        {
            return;
        }

        // `--diff-filter=U` is exactly the set of unmerged paths after a conflicted merge.
        var names = await _git.RunAsync(repositoryPath, new[] { "diff", "--name-only", "--diff-filter=U" }, ct);
        // A failed diff is treated as no conflicts, so nothing is sent.
        var files = names.Ok ? Lines(names.Stdout) : Array.Empty<string>();
        if (files.Length == 0)
        {
            return; // no conflict list to report
        }

        // Without a configured upstream this fails, and the message shows "origin" instead.
        var upstream = await _git.RunAsync(repositoryPath, new[] { "rev-parse", "--abbrev-ref", "@{u}" }, ct);
        var sb = new StringBuilder(UiText.Say(
            "⚠️ Scaricamento con conflitti per " + await AuthorAsync(repositoryPath, ct) + ": " + await BranchAsync(repositoryPath, ct)
                + " ← " + (upstream.Ok ? upstream.Stdout.Trim() : "origin")
                + " (" + Label(root, repositoryPath) + ")\nFile in conflitto:",
            "⚠️ Pull with conflicts for " + await AuthorAsync(repositoryPath, ct) + ": " + await BranchAsync(repositoryPath, ct)
                + " ← " + (upstream.Ok ? upstream.Stdout.Trim() : "origin")
                + " (" + Label(root, repositoryPath) + ")\nConflicting files:"));
        foreach (var f in files.Take(MaxFiles))
        {
            sb.Append("\n• ").Append(f);
        }

        if (files.Length > MaxFiles)
        {
            sb.Append("\n…");
        }

        Send(root, sb.ToString());
    }

    /// <summary>
    /// Not awaited: the caller is never delayed by the bot, and a failure or the 30-second timeout
    /// never reaches it.
    /// </summary>
    private void Send(string root, string text) =>
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _bot.NotifyAsync(root, text, cts.Token);
        });

    /// <summary>
    /// The enclosing project, if this repository is part of one: the nearest ancestor holding the
    /// project file. A local `.git` with no project file means a plain repository, and lookup
    /// stops there.
    /// </summary>
    public static string? FindProjectRoot(string repositoryPath)
    {
        if (string.IsNullOrEmpty(repositoryPath))
        {
            return null;
        }

        DirectoryInfo? dir = new DirectoryInfo(Path.GetFullPath(repositoryPath));

        // With MaxLevels at 8, the repository directory and up to seven ancestors are checked.
        for (var level = 0; dir != null && level < MaxLevels; level++, dir = dir.Parent)
        {
            // The keys file is checked before `.git`, so a repository root holding it is its own
            // project root.
            if (File.Exists(Path.Combine(dir.FullName, ProjectKeysFile.FileName)))
            {
                return dir.FullName;
            }

            // Only a `.git` directory stops the walk; a `.git` file does not.
            if (Directory.Exists(Path.Combine(dir.FullName, ".git")))
            {
                return null;
            }
        }

        return null;
    }

    private static string Label(string root, string repositoryPath)
    {
        // For example, root "/w/proj" and repository "/w/proj/docs/a" give "proj/docs/a"; the root
        // itself gives "proj".
        var rel = Path.GetRelativePath(root, Path.GetFullPath(repositoryPath)).Replace('\\', '/');
        var project = Path.GetFileName(root.TrimEnd('/', '\\'));
        return rel == "." ? project : $"{project}/{rel}";
    }

    private async System.Threading.Tasks.Task<string> AuthorAsync(string dir, System.Threading.CancellationToken ct)
    {
        var r = await _git.RunAsync(dir, new[] { "config", "user.name" }, ct);
        // When git has no user.name, the operating system user name is used.
        return r.Ok && !string.IsNullOrWhiteSpace(r.Stdout) ? r.Stdout.Trim() : Environment.UserName;
    }

    private async System.Threading.Tasks.Task<string> BranchAsync(string dir, System.Threading.CancellationToken ct)
    {
        var r = await _git.RunAsync(dir, new[] { "rev-parse", "--abbrev-ref", "HEAD" }, ct);
        return r.Ok ? r.Stdout.Trim() : "?";
    }

    /// <summary>
    /// Trimming strips the '\r' of CRLF output; blank lines are dropped, and null gives an empty
    /// array.
    /// </summary>
    private static string[] Lines(string s) =>
        (s ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private sealed record Pending(string ProjectRoot, string Repository, string Branch, string Author, int Count, string[] Commits);
}
