using System.Diagnostics;
using System.IO;
using System.Text;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.GitIgnore;

/// <summary>
/// The rules of the repository open in the folder, and no others (DR-156).
///
/// Git is consulted and not read. The rules are spread over .gitignore, .git/info/exclude, the
/// core.excludesFile of each user and the system rules; a parser of its own would have to get
/// all of them and the order between them right, and Git is already installed wherever there is
/// a repository. When the `git` executable is missing the question fails with a message instead:
/// deciding that a repository has no ignored entries because the program answering the question
/// does not exist would be a silent wrong answer.
/// </summary>
public sealed class GitIgnoreRules : IGitIgnoreRules
{
    /// <summary>
    /// Lazy values, because GetOrAdd may run its factory more than once under contention, while a
    /// Lazy runs Compute only once per key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        Lazy<GitIgnoreSnapshot>> _snapshots = new(StringComparer.Ordinal);

    public bool IsIgnored(string fullPath, string projectPath)
    {
        // An empty path or project is treated as not ignored.
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(projectPath)) return false;

        // Path.GetFullPath alone would let a path climb outside the folder through '..':
        // check-ignore would still answer about it and that rule would end up hiding a
        // sibling of the project.
        if (!PathContainment.IsInside(projectPath, fullPath)) return false;

        return Snapshot(projectPath).IsIgnored(fullPath);
    }

    public GitIgnoreSnapshot Snapshot(string projectPath)
    {
        // Keys are full paths without a trailing separator, compared ordinally. Two spellings
        // differing only in case get separate snapshots.
        var key = Key(projectPath);
        var holder = _snapshots.GetOrAdd(key, k => new Lazy<GitIgnoreSnapshot>(() => Compute(k)));
        // With its default mode, a Lazy whose factory throws keeps rethrowing that exception,
        // which is why the entry is removed below.
        try { return holder.Value; }
        catch
        {
            // Git is not installed or failed on the folder. The failure is not cached: a
            // transient problem would otherwise stay for the whole session, so the next walk asks again.
            _snapshots.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// The next Snapshot call for this folder runs git again.
    /// </summary>
    public void Invalidate(string projectPath) => _snapshots.TryRemove(Key(projectPath), out _);

    private static string Key(string projectPath) =>
        Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Builds the snapshot of a folder: nothing for a folder outside any repository or ignored by its
    /// own repository, otherwise the ignored entries of the repository and of its checked-out submodules.
    /// </summary>
    public static GitIgnoreSnapshot Compute(string projectPath)
    {
        var root = Key(projectPath);
        // No ".git" anywhere upwards means no git process is started.
        if (!InsideRepository(root))
            return new GitIgnoreSnapshot(root, false, Array.Empty<string>(), Array.Empty<string>());

        // A project folder that its repository ignores as a whole is treated as not a repository:
        // honouring the rule would hide the entire tree.
        if (Run(root, out _, "check-ignore", "-q", ".") == 0)
            return new GitIgnoreSnapshot(root, false, Array.Empty<string>(), Array.Empty<string>());

        var dirs = new List<string>();
        var files = new List<string>();
        Collect(root, dirs, files, 0);

        return new GitIgnoreSnapshot(root, true, dirs, files);
    }

    /// <summary>--others --ignored: everything the repository ignores, with the directories
    /// collapsed into their root. -z keeps names with spaces, accents or a '->' in one piece;
    /// without it git quotes those paths and the set gets "folder/n.c" alongside folder/n.c.</summary>
    private static void Collect(string folder, List<string> dirs, List<string> files, int depth)
    {
        // Git throws on a non-zero exit, so a failing submodule fails the whole snapshot rather
        // than leaving it partial.
        foreach (var entry in Git(folder, "ls-files", "--others", "--ignored",
                                  "--exclude-standard", "--directory", "-z"))
        {
            // A collapsed directory is the one entry that comes back with a '/'.
            var full = Path.GetFullPath(Path.Combine(folder, entry.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
            (entry.EndsWith("/", StringComparison.Ordinal) ? dirs : files).Add(full);
        }

        // The folder's own ignored entries are collected before this check. At depth 9 its entries
        // are still gathered, but its gitlinks are not followed.
        if (depth > 8) return;

        // The gitlinks of the folder are repositories of their own, with their own rules: each
        // checked-out one is asked in turn. A 160000 entry with no repository behind it is just a
        // link that was never cloned.
        foreach (var entry in Git(folder, "ls-files", "--stage", "-z"))
        {
            // A --stage line reads "<mode> <object> <stage>\t<path>". Mode 160000 marks a gitlink.
            if (!entry.StartsWith("160000 ", StringComparison.Ordinal)) continue;
            var tab = entry.IndexOf('\t');
            if (tab < 0) continue;

            var path = Path.GetFullPath(Path.Combine(folder,
                entry[(tab + 1)..].Replace('/', Path.DirectorySeparatorChar)));
            if (!Directory.Exists(path)) continue;
            // ".git" may be a file as well as a directory, so both are accepted.
            if (!Directory.Exists(Path.Combine(path, ".git")) && !File.Exists(Path.Combine(path, ".git"))) continue;

            Collect(path, dirs, files, depth + 1);
        }
    }

    /// <summary>
    /// A repository is recognised by its `.git` upwards from the folder, so the filter builds
    /// no snapshot and spawns no process for the many plain folders it will ever meet.
    /// </summary>
    private static bool InsideRepository(string folder)
    {
        // The search climbs to the file system root. A ".git" file counts as well as a directory.
        for (var dir = new DirectoryInfo(folder); dir != null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, ".git"))
                || File.Exists(Path.Combine(dir.FullName, ".git")))
                return true;
        }

        return false;
    }

    private static IEnumerable<string> Git(string folder, params string[] args)
    {
        if (Run(folder, out var output, args) != 0)
            throw new InvalidOperationException($"git {string.Join(' ', args)} in {folder}: {output.Error.Trim()}");

        // With -z the output ends in a NUL. RemoveEmptyEntries drops the empty piece after it.
        return output.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// core.quotepath=off keeps non-ASCII names as they are, so the result does not depend on how
    /// git is configured on the machine.
    ///
    /// Standard error is drained asynchronously while standard output is read: `ls-files
    /// --ignored` can write more than a buffer full of paths while the parent reads the other pipe,
    /// and a full pipe stops git itself, so the process would never be reaped.
    /// </summary>
    private static int Run(string folder, out (string Output, string Error) output, params string[] args)
    {
        var info = new ProcessStartInfo("git")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardErrorEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };

        // "-c" has to come before the subcommand, since git only reads it as a global option.
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add("core.quotepath=off");
        foreach (var a in args) info.ArgumentList.Add(a);

        Process process;
        try
        {
            process = Process.Start(info) ?? throw new InvalidOperationException("git not started");
        }
        catch (System.ComponentModel.Win32Exception x)
        {
            throw new InvalidOperationException(
                UiText.Say(
                    $"{folder} sta in un repository git, ma git non si avvia ({x.Message}): senza git MDE non sa quali cartelle ignorare. Installa git o mettilo nel PATH.",
                    $"{folder} is in a git repository, but git does not start ({x.Message}): without git MDE cannot know which folders to ignore. Install git or put it in the PATH."),
                x);
        }

        using (process)
        {
            var error = process.StandardError.ReadToEndAsync();
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Result is read only after the exit, when stderr has closed and its task has
            // finished.
            output = (text, error.Result);
            // The exit code is returned as is. Callers decide what a non-zero value means.
            return process.ExitCode;
        }
    }
}
