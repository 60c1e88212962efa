using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MdExplorer.Services.AgentRun
{
    /// <summary>
    /// The files a project's folder has changed, read, recorded and undone
    /// through git.
    /// </summary>
    public static class FolderChanges
    {
        // This service's language: Italian base, English as translation.
        static string Say(string it, string en) => Features.Services.UiText.Say(it, en);

        /// <summary>Root of the git work tree holding the project.</summary>
        public static string Top(string projectPath)
        {
            var (code, stdout, stderr) = GitCli.Run(projectPath, "rev-parse", "--show-toplevel");
            if (code != 0)
                throw new InvalidOperationException(Say(
                    "Il progetto non è in un repository git: " + stderr.Trim(),
                    "The project is not in a git repository: " + stderr.Trim()));
            return stdout.Trim();
        }

        /// <summary>Repository-relative paths the folder has changed since its last commit.</summary>
        public static IReadOnlyList<string> Pending(string projectPath)
        {
            var top = Top(projectPath);

            // The project's folder, relative to the root, with a separator on it.
            var folder = GitCli.Run(projectPath, "rev-parse", "--show-prefix").Out.Trim();

            var args = new List<string>
            {
                "status", "--porcelain=v1", "-z", "-uall", "--ignore-submodules=all",
            };
            // The :(top) prefix reads the folder from the root, because the command runs there. An
            // empty prefix means the project is the root, and the whole tree is read.
            if (folder.Length > 0) { args.Add("--"); args.Add(":(top)" + folder); }

            var (code, stdout, stderr) = GitCli.Run(top, args.ToArray());
            if (code != 0)
                throw new InvalidOperationException(Say(
                    "Le modifiche della cartella non si leggono: " + stderr.Trim(),
                    "The folder's changes cannot be read: " + stderr.Trim()));

            var files = new List<string>();
            var records = stdout.Split('\0');
            for (var i = 0; i < records.Length; i++)
            {
                var record = records[i];
                // A porcelain record is two status letters, a space, then the path, so anything
                // shorter has no path. This also drops the empty piece after the final NUL.
                if (record.Length < 4) continue;
                var status = record[0];
                var path = record.Substring(3);

                // An entry ending in "/" names a directory, not a file.
                if (!path.EndsWith("/")) files.Add(path);

                // A rename's source comes as a record of its own, and is part
                // of the change too.
                if ((status == 'R' || status == 'C') && i + 1 < records.Length)
                {
                    // The source is consumed here so it is not parsed as a status record of its
                    // own.
                    i++;
                    if (records[i].Length > 0) files.Add(records[i]);
                }
            }
            // A path can appear twice through renames; ordinal sorting keeps the order stable.
            return files.Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Records the folder's changes on a new commit whose parent is HEAD.
        /// The work tree and the project's own index are left as they are.
        /// </summary>
        public static string Snapshot(string projectPath, IReadOnlyList<string> paths, string message)
        {
            if (paths == null || paths.Count == 0) throw new ArgumentException("paths");
            var top = Top(projectPath);

            // A private index, so the project's staging is left alone.
            var index = Path.Combine(Path.GetTempPath(), "mde-index-" + Guid.NewGuid().ToString("N"));
            var env = new Dictionary<string, string>
            {
                ["GIT_INDEX_FILE"] = index,
                ["GIT_LITERAL_PATHSPECS"] = "1"
            };
            try
            {
                // The private index starts as HEAD's tree. Without this, write-tree would hold
                // only the listed paths and the commit would drop every other file. A repository
                // with no commit yet has no HEAD, and this step throws.
                Must(GitCli.RunWith(top, env, null, "read-tree", "HEAD"), "read-tree");
                // The pathspecs come on stdin, not as arguments: nothing in a filename's
                // characters is for git to interpret.
                Must(GitCli.RunWith(top, env, string.Join("\0", paths),
                    "add", "-A", "--pathspec-from-file=-", "--pathspec-file-nul"), "add");
                var tree = Must(GitCli.RunWith(top, env, null, "write-tree"), "write-tree").Trim();

                // commit-tree moves neither HEAD nor any branch, so the returned hash is the only
                // way back to this commit.
                return Must(GitCli.RunWith(top, env, null, "commit-tree", tree, "-p", "HEAD", "-m", message),
                    "commit-tree").Trim();
            }
            finally
            {
                // Failing to delete the temp index must not hide the result or the original
                // exception.
                try { if (File.Exists(index)) File.Delete(index); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Undoes the commit's changes: each path whose file still matches the
        /// commit goes back to HEAD, or away when HEAD does not hold it.
        /// Returns the paths it would not touch: their files had changed again
        /// since the snapshot.
        /// </summary>
        public static IReadOnlyList<string> Remove(string projectPath, string commit, IReadOnlyList<string> paths)
        {
            var top = Top(projectPath);
            var snapshot = Objects(top, commit, paths);
            var head = Objects(top, "HEAD", paths);

            // Only the files present in the work tree can be hashed.
            var files = paths.Where(p => File.Exists(Path.Combine(top, p.Replace('/', Path.DirectorySeparatorChar)))).ToList();
            var current = new Dictionary<string, string>(StringComparer.Ordinal);
            if (files.Count > 0)
            {
                // One process for all of them: hash-object without -w hashes the content
                // exactly as `git add` hashed it, so the comparison is the real one.
                var hashed = Must(GitCli.RunWith(top, null, string.Join("\n", files) + "\n", "hash-object", "--stdin-paths"),
                    "hash-object").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Line i of the output is paired with files[i], so any other count would misalign
                // every hash.
                if (hashed.Length != files.Count)
                    throw new InvalidOperationException(Say(
                        "I file della cartella non si confrontano col commit.",
                        "The folder's files cannot be compared with the commit."));
                for (var i = 0; i < files.Count; i++) current[files[i]] = hashed[i].Trim();
            }

            var kept = new List<string>();
            var byCheckout = new List<string>();
            var byRemove = new List<string>();
            foreach (var p in paths)
            {
                var have = current.TryGetValue(p, out var h) ? h : null;
                var want = snapshot.TryGetValue(p, out var w) ? w : null;
                // A null on both sides also matches: the snapshot deleted the file and it is still
                // gone. If HEAD holds it, checkout brings it back; if not, File.Delete on a
                // missing file does nothing.
                if (!string.Equals(have, want, StringComparison.Ordinal)) { kept.Add(p); continue; }

                if (head.ContainsKey(p))
                    byCheckout.Add(p);
                else
                    byRemove.Add(p);
            }

            var bySpec = new Dictionary<string, string> { ["GIT_LITERAL_PATHSPECS"] = "1" };
            // Checkout from HEAD overwrites both the index entry and the work tree file.
            if (byCheckout.Count > 0)
                Must(GitCli.RunWith(top, bySpec, string.Join("\0", byCheckout),
                    "checkout", "HEAD", "--pathspec-from-file=-", "--pathspec-file-nul"), "checkout");
            if (byRemove.Count > 0)
            {
                // This drops a staged new file from the project's real index; --ignore-unmatch
                // covers paths that were never staged.
                Must(GitCli.RunWith(top, bySpec, string.Join("\0", byRemove),
                    "rm", "--cached", "--quiet", "--ignore-unmatch", "--pathspec-from-file=-", "--pathspec-file-nul"), "rm");
                foreach (var p in byRemove)
                    File.Delete(Path.Combine(top, p.Replace('/', Path.DirectorySeparatorChar)));
            }
            return kept;
        }

        /// <summary>Blob of each path in <paramref name="commit"/>; paths it holds none of are left out.</summary>
        static Dictionary<string, string> Objects(string top, string commit, IReadOnlyList<string> paths)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var outLines = Must(GitCli.RunWith(top, null,
                    string.Join("\n", paths.Select(p => commit + ":" + p)) + "\n", "cat-file", "--batch-check=%(objectname) %(objecttype)"),
                "cat-file").Split('\n');
            // cat-file answers each input on a line of its own, in the input's order.
            for (var i = 0; i < paths.Count && i < outLines.Length; i++)
            {
                var fields = outLines[i].Split(' ');
                // Paths the commit lacks come back as "missing", and trees or submodules are not
                // blobs, so neither enters the map.
                if (fields.Length == 2 && fields[1] == "blob") map[paths[i]] = fields[0];
            }
            return map;
        }

        static string Must((int code, string stdout, string stderr) r, string step)
        {
            if (r.code != 0)
                throw new InvalidOperationException(Say("git " + step + " non è riuscito: " + r.stderr.Trim(), "git " + step + " failed: " + r.stderr.Trim()));
            return r.stdout;
        }
    }
}
