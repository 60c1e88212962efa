using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MdExplorer.Abstractions.Services;
using MdExplorer.Hubs;
using MdExplorer.Services.Git;
using MdExplorer.Features.Services;
using MdExplorer.Utilities;

namespace MdExplorer.Services.Git
{
    /// <summary>
    /// Commits the change when MDE writes a repository file that belongs to MDE.
    ///
    /// The hook is <see cref="MdeRepoWriter.Written"/>, the one place repo writes go through.
    /// The service runs as a hosted service.
    ///
    /// Decisions:
    /// - It can be switched off with MdeAutoCommit:Enabled=false.
    /// - Several writes of a burst are one commit, behind a short debounce timer
    ///   (MdeAutoCommit:DelayMs, 1500 ms by default).
    /// - It uses --only with explicit paths, to carry nothing else out.
    /// - A path that git ignores is never committed.
    /// - Writes to files MDE does not own are not committed: they are only announced and
    ///   go into the user's next commit.
    /// - It never pushes ahead of the user: it fetches first and pushes only when the
    ///   remote has not moved and every unpushed commit is MDE's own.
    /// - When a person is using git at the same time, the autocommit waits for the user's
    ///   operation, up to a limit; a flush does not wait.
    /// - Both the outcome (mdeRepoChange) and the busy state (mdeGitBusy) are sent to the
    ///   connected clients.
    /// </summary>
    public sealed class MdeAutoCommit : IHostedService, IDisposable
    {
        /// <summary>Prefix of MDE's commit messages; MDE's own commits are recognised by it.</summary>
        public const string MessagePrefix = "MDE: ";

        /// <summary>
        /// This is the longest a timer commit waits for the user's git before going ahead.
        /// </summary>
        private static readonly TimeSpan MaxWaitForUser = TimeSpan.FromMinutes(10);

        /// <summary>
        /// What UI and the CLI listen for: the repository MDE committed on, with the files,
        /// whether it was committed and pushed, what is pending and the notices.
        /// </summary>
        public const string NoticeEvent = "mdeRepoChange";

        /// <summary>
        /// «git is busy»: MDE started or ended a repository operation on a repository.
        /// Sent to all clients with the repository root. NOT related to MdeRepoChange: that
        /// one says what came in, this one says when MDE is doing things by itself.
        /// </summary>
        public const string BusyEvent = "mdeGitBusy";

        private readonly INativeGitRunner _git;
        private readonly IServiceScopeFactory _scopes;
        private readonly IHubContext<MonitorMDHub> _hub;
        private readonly ILogger<MdeAutoCommit> _logger;
        private readonly bool _enabled;
        private readonly int _delayMs;
        /// <summary>
        /// This is the number of FlushAsync calls in progress, read with Volatile by
        /// WaitForUserAsync.
        /// </summary>
        private int _flushing;

        // The pending batches by repository root. Every touch is under _lock and no git
        // runs there.
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are case-insensitive, so the same root in different casing shares one batch.
        /// </summary>
        private readonly Dictionary<string, Batch> _pending = new Dictionary<string, Batch>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This holds the last task of each repository's chain; new batches continue from it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _running = new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentQueue<MdeAutoCommitResult> _results = new ConcurrentQueue<MdeAutoCommitResult>();

        private sealed class Batch
        {
            public Timer Timer;
            /// <summary>
            /// Entries are keyed by full path, so a second write of the same file keeps one entry
            /// with the latest reason.
            /// </summary>
            public readonly Dictionary<string, MdeWhy> Owned = new Dictionary<string, MdeWhy>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, MdeWhy> User = new Dictionary<string, MdeWhy>(StringComparer.OrdinalIgnoreCase);
        }

        public MdeAutoCommit(
            INativeGitRunner git,
            IServiceScopeFactory scopes,
            IHubContext<MonitorMDHub> hub,
            IConfiguration configuration,
            ILogger<MdeAutoCommit> logger)
        {
            _git = git;
            _scopes = scopes;
            _hub = hub;
            _logger = logger;
            var on = configuration?["MdeAutoCommit:Enabled"];
            // Only the exact word "false", in any case, turns it off. A missing key or any other
            // value, such as "0" or "no", leaves it on.
            _enabled = on == null || !string.Equals(on, "false", StringComparison.OrdinalIgnoreCase);
            // A missing or non-integer value gives 1500 ms.
            _delayMs = int.TryParse(configuration?["MdeAutoCommit:DelayMs"], out var d) ? d : 1500;
        }

        public bool Enabled => _enabled;

        /// <summary>
        /// Commits the repository's pending changes to MDE's own files right now, without
        /// pushing: meant to run before a pull, so the pull does not meet those files dirty.
        /// </summary>
        public async Task<MdeAutoCommitResult> CommitPendingAsync(string repositoryRoot, CancellationToken ct = default)
        {
            if (!_enabled) return null;
            // Batches still on their timers are flushed first, with their push, so their files are
            // committed through the normal path.
            await FlushAsync(ct);
            var root = Path.GetFullPath(repositoryRoot).TrimEnd(Path.DirectorySeparatorChar);
            var status = await _git.RunAsync(root, ["status", "--porcelain", "--untracked-files=all"], ct);
            if (!status.Ok) return null;
            var batch = new Batch();
            foreach (var line in (status.Stdout ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Porcelain lines are "XY path": two status letters and a space. The path
                // therefore starts at index 3, and a shorter line carries no path.
                if (line.Length < 4) continue;
                var path = GitPaths.Unquote(line[3..]);
                var arrow = path.IndexOf(" -> ", StringComparison.Ordinal);
                // A rename reads "old -> new", and only the new path exists in the work tree. For
                // example, "R  a.md -> b.md" gives "b.md".
                if (arrow >= 0) path = path[(arrow + 4)..];
                var full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                if (IsOwned(root, full))
                    batch.Owned[full] = new MdeWhy("modifiche di MDE rimaste senza commit, salvate prima di scaricare", "MDE changes left without a commit, saved before pulling");
            }
            if (batch.Owned.Count == 0) return null;
            // push: false marks the commit BeforePull. waitForUser stays false, so this does not
            // wait for the user's git.
            return await HandleAsync(root, batch, push: false);
        }

        public IReadOnlyList<MdeAutoCommitResult> RecentResults => _results.ToArray();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // When it is off, the handler is never attached, so no batch is ever created and
            // FlushAsync has nothing to fire.
            if (!_enabled) { _logger.LogInformation("[MdeAutoCommit] spento (MdeAutoCommit:Enabled=false)"); return Task.CompletedTask; }
            MdeRepoWriter.Written += OnWritten;
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The handler is detached before the flush, so no new batch starts during shutdown.
            MdeRepoWriter.Written -= OnWritten;
            await FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect, so Dispose after StopAsync, or
        /// when disabled, changes nothing.
        /// </summary>
        public void Dispose() => MdeRepoWriter.Written -= OnWritten;

        private void OnWritten(string fullPath, MdeWhy why)
        {
            var root = FindRepositoryRoot(fullPath);
            if (root == null) return; // outside a repository there is nothing to commit
            var owned = IsOwned(root, fullPath);
            lock (_lock)
            {
                if (!_pending.TryGetValue(root, out var batch))
                {
                    batch = new Batch();
                    batch.Timer = new Timer(_ => Fire(root, waitForUser: true), null,
                        Timeout.Infinite, Timeout.Infinite);
                    _pending[root] = batch;
                }
                (owned ? batch.Owned : batch.User)[fullPath] = why ?? MdeWhy.Generic;
                // Each write restarts the countdown, so a burst is committed DelayMs after its
                // last write, not its first. With the default 1500 ms, writes 1 s apart keep
                // postponing the commit.
                batch.Timer.Change(_delayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Manda subito i commit delle repository col timer ancora in corsa e aspetta che finiscano.
        /// Serve a non lasciare il lavoro a metà quando si esce.
        /// </summary>
        public async Task FlushAsync(CancellationToken ct = default)
        {
            // This is a counter, not a flag, because flushes can overlap. While it is above zero,
            // every WaitForUserAsync loop stops waiting.
            Interlocked.Increment(ref _flushing);
            try
            {
                string[] roots;
                lock (_lock) roots = _pending.Keys.ToArray();
                // Batches fired here skip the wait for the user. The running tasks are read after
                // firing, so the chains just extended are awaited too.
                foreach (var root in roots) Fire(root, waitForUser: false);
                foreach (var task in _running.Values.ToArray())
                {
                    // A failed commit does not stop the flush. Cancelling ct ends only the
                    // waiting, not the commits themselves.
                    try { await task.WaitAsync(ct); } catch { }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _flushing);
            }
        }

        /// <summary>
        /// Aspetta se una persona sta facendo git: MDE lavora alle spalle e aspetta il suo
        /// turno, al massimo per MaxWaitForUser. Si aspetta sul contatore UserGitActivity.
        /// Durante un flush non si aspetta.
        /// </summary>
        private async Task WaitForUserAsync(string root)
        {
            if (!UserGitActivity.Busy) return;
            _logger.LogInformation("[MdeAutoCommit] {Root}: un'operazione git dell'utente è in corso, il commit di MDE aspetta il suo turno", root);
            var clock = Stopwatch.StartNew();
            // This polls every 200 ms and gives up after MaxWaitForUser; the commit then goes
            // ahead even if the user is still busy.
            while (UserGitActivity.Busy
                && Volatile.Read(ref _flushing) == 0
                && clock.Elapsed < MaxWaitForUser)
                await Task.Delay(200);
        }

        /// <summary>
        /// Removing the batch under the lock means each batch runs once: a timer callback that
        /// arrives after a flush has taken the batch finds nothing and returns. The batch then
        /// joins the repository's chain in _running. ContinueWith starts the next HandleAsync
        /// whether the previous task finished, failed or was cancelled, and Unwrap makes the stored
        /// task end only when that HandleAsync ends, so FlushAsync can await the whole chain.
        /// </summary>
        private void Fire(string root, bool waitForUser)
        {
            Batch batch;
            lock (_lock)
            {
                if (!_pending.Remove(root, out batch)) return;
                batch.Timer.Dispose();
            }
            // One commit per repository, one chain: calls to git in the same repository do
            // not run at the same time.
            _running.AddOrUpdate(root,
                _ => Task.Run(() => HandleAsync(root, batch, waitForUser: waitForUser)),
                (_, previous) => previous.ContinueWith(_ => HandleAsync(root, batch, waitForUser: waitForUser)).Unwrap());
        }

        /// <summary>
        /// Commits one repository's batch of MDE's own writes, notes the user's writes that
        /// landed in the same window, logs the outcome and sends it to the clients when there
        /// is something to say.
        /// </summary>
        private async Task<MdeAutoCommitResult> HandleAsync(string root, Batch batch, bool push = true, bool waitForUser = false)
        {
            // Busy events are sent only when MDE has files of its own to commit. A batch of user
            // writes alone runs no git.
            var busy = batch.Owned.Count > 0;
            if (busy && waitForUser) await WaitForUserAsync(root);
            if (busy) await SayBusyAsync(root, busy: true);
            MdeAutoCommitResult result;
            try
            {
                result = batch.Owned.Count > 0
                    ? await CommitCoreAsync(root, batch.Owned, push)
                    : new MdeAutoCommitResult { RepositoryRoot = root, PendingKind = MdeCommitPending.NothingToSave };
            }
            catch (Exception ex)
            {
                result = new MdeAutoCommitResult
                {
                    RepositoryRoot = root,
                    Files = batch.Owned.Keys.Select(p => Rel(root, p)).ToList(),
                    Reasons = batch.Owned.Values.Distinct().ToList(),
                    PendingKind = MdeCommitPending.Error,
                    PendingDetail = ex.Message
                };
            }
            finally
            {
                // This sits in finally so clients always get busy:false, even when the commit
                // throws.
                if (busy) await SayBusyAsync(root, busy: false);
            }
            var userFiles = batch.User
                .Select(kv => (File: Rel(root, kv.Key), Why: kv.Value))
                .ToList();
            var notices = Compose(result, userFiles);
            // The result is copied with the user's files and the notices added; every other field
            // passes through unchanged.
            result = new MdeAutoCommitResult
            {
                RepositoryRoot = result.RepositoryRoot,
                Files = result.Files,
                Reasons = result.Reasons,
                Committed = result.Committed,
                CommitMessage = result.CommitMessage,
                Pushed = result.Pushed,
                PendingKind = result.PendingKind,
                PendingDetail = result.PendingDetail,
                UserFiles = userFiles,
                Notices = notices
            };
            // The queue keeps about the last 50 results. With concurrent handlers, the count can
            // briefly go past 50.
            _results.Enqueue(result);
            while (_results.Count > 50) _results.TryDequeue(out _);
            foreach (var n in notices) _logger.LogInformation("[MdeAutoCommit] {Root}: {Notice}", root, n);
            foreach (var why in result.Reasons.Concat(userFiles.Select(u => u.Why)).Distinct())
                _logger.LogInformation("[MdeAutoCommit] {Root}: motivo: {Why}", root, why.It);
            // A batch with nothing saved and no user files produces no notices and sends nothing.
            if (notices.Count > 0)
            {
                try
                {
                    await _hub.Clients.All.SendAsync(NoticeEvent, new
                    {
                        repositoryRoot = root,
                        files = result.Files.Concat(userFiles.Select(u => u.File)).ToList(),
                        committed = result.Committed,
                        pushed = result.Pushed,
                        pending = result.PendingKind.ToString(),
                        notices
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[MdeAutoCommit] notifica non mandata");
                }
            }
            return result;
        }

        private static List<string> Compose(MdeAutoCommitResult r, IReadOnlyList<(string File, MdeWhy Why)> userFiles)
        {
            string Notes(IEnumerable<MdeWhy> whys) => string.Concat(whys.Where(w => !string.IsNullOrWhiteSpace(w.NoteIt))
                .Select(w => " " + UiText.Say(w.NoteIt, w.NoteEn)).Distinct());

            var texts = new List<string>();
            // NothingToSave gives no sentence for MDE's files, because they had no changes left.
            if (r.Files.Count > 0 && r.PendingKind != MdeCommitPending.NothingToSave)
            {
                var saved = string.Join(", ", r.Files);
                var lead = UiText.Say($"MDE ha aggiornato {saved}.", $"MDE updated {saved}.");
                // Pushed takes precedence over Committed. A commit that was not pushed names the
                // pending reason; a commit that did not happen names why it was postponed.
                var tail = r.Pushed
                    ? UiText.Say(" Commit fatto e pubblicato.", " Committed and pushed.")
                    : r.Committed
                        ? UiText.Say(" Commit fatto, non pubblicato: ", " Committed, not pushed: ") + PendingText(r.PendingKind, r.PendingDetail)
                        : UiText.Say(" Commit rimandato: ", " Commit postponed: ") + PendingText(r.PendingKind, r.PendingDetail);
                texts.Add(lead + tail + Notes(r.Reasons));
            }
            if (userFiles.Count > 0)
            {
                var saved = string.Join(", ", userFiles.Select(u => u.File).Distinct());
                // Distinct files are counted, so the same file written twice still reads as one
                // change.
                var n = userFiles.Select(u => u.File).Distinct().Count();
                var until = n == 1
                    ? UiText.Say(" La modifica entrerà nel tuo prossimo commit.", " The change will go into your next commit.")
                    : UiText.Say(" Le modifiche entreranno nel tuo prossimo commit.", " The changes will go into your next commit.");
                texts.Add(UiText.Say($"MDE ha aggiornato {saved}.", $"MDE updated {saved}.") + until + Notes(userFiles.Select(u => u.Why)));
            }
            return texts;
        }

        private static string PendingText(MdeCommitPending kind, string detail)
        {
            var text = kind switch
            {
                MdeCommitPending.MergeInProgress => UiText.Say("c'è un'unione o un rebase a metà, il commit aspetta che finisca", "a merge or a rebase is half done, the commit waits for it to end"),
                MdeCommitPending.NoIdentity => UiText.Say("git non sa chi sei (user.email)", "git does not know who you are (user.email)"),
                MdeCommitPending.NoUpstream => UiText.Say("il ramo non ha un remoto da seguire, resta locale", "the branch has no remote to follow, it stays local"),
                MdeCommitPending.RemoteNotReachable => UiText.Say("il remoto non risponde, parte con il tuo prossimo push", "the remote does not answer, it goes with your next push"),
                MdeCommitPending.RemoteHasNews => UiText.Say("il remoto ha novità, parte con il prossimo pull e push", "the remote has news, it goes with the next pull and push"),
                MdeCommitPending.UserCommitsToPublish => UiText.Say("hai commit tuoi non ancora pubblicati, parte con il tuo prossimo push", "you have commits of your own not yet pushed, it goes with your next push"),
                MdeCommitPending.PushFailed => UiText.Say("push non riuscito, parte con il tuo prossimo push", "push failed, it goes with your next push"),
                MdeCommitPending.BeforePull => UiText.Say("fatto prima di scaricare, parte con il tuo prossimo push", "made before pulling, it goes with your next push"),
                MdeCommitPending.CommitFailed => UiText.Say("commit non riuscito", "commit failed"),
                MdeCommitPending.NotARepository => UiText.Say("non è un repository git", "not a git repository"),
                _ => UiText.Say("errore", "error"),
            };
            // The detail goes in parentheses before the final full stop. For example, NoUpstream
            // with detail "origin" reads, in English, "the branch has no remote to follow, it
            // stays local (origin)."
            return string.IsNullOrWhiteSpace(detail) ? text + "." : $"{text} ({detail.Trim()}).";
        }

        /// <summary>
        /// «Git is busy»: MDE started or finished a repository operation. It is its own
        /// event, NOT the change notice. If sending fails, only a warning is logged.
        /// </summary>
        private async Task SayBusyAsync(string root, bool busy)
        {
            try
            {
                await _hub.Clients.All.SendAsync(BusyEvent, new { repositoryRoot = root, busy });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[MdeAutoCommit] avviso «git occupato» non partito per {Root}", root);
            }
        }

        // ------------------------------------------------------------------
        // One commit per batch, and only of MDE's own files.
        //
        // Staging is pathspec-only: the explicit owned paths and nothing else. Paths git
        // ignores and paths without changes are left out; untracked ones are added first.
        // ------------------------------------------------------------------
        private async Task<MdeAutoCommitResult> CommitCoreAsync(string root, Dictionary<string, MdeWhy> written, bool push = true)
        {
            // Why the commit did not happen is always named, never a plain false.
            MdeAutoCommitResult Outcome(MdeCommitPending kind, string detail = null, IReadOnlyList<string> files = null, string message = null, bool committed = false) =>
                new MdeAutoCommitResult
                {
                    RepositoryRoot = root,
                    Files = files ?? written.Keys.Select(p => Rel(root, p)).ToList(),
                    Reasons = written.Values.Distinct().ToList(),
                    Committed = committed,
                    CommitMessage = message,
                    PendingKind = kind,
                    PendingDetail = detail
                };

            // --absolute-git-dir also resolves a .git file, as in a worktree, to the real git
            // directory where the merge and rebase markers live.
            var git = await _git.RunAsync(root, ["rev-parse", "--absolute-git-dir"]);
            if (!git.Ok)
                return Outcome(MdeCommitPending.NotARepository);
            var gitDir = git.Stdout.Trim();
            // Any of these means a merge, rebase or cherry-pick is half done, and a commit now
            // would land in the middle of it.
            if (File.Exists(Path.Combine(gitDir, "MERGE_HEAD"))
                || Directory.Exists(Path.Combine(gitDir, "rebase-merge"))
                || Directory.Exists(Path.Combine(gitDir, "rebase-apply"))
                || File.Exists(Path.Combine(gitDir, "CHERRY_PICK_HEAD")))
                return Outcome(MdeCommitPending.MergeInProgress);
            var identity = await _git.RunAsync(root, ["config", "user.email"]);
            if (!identity.Ok || string.IsNullOrWhiteSpace(identity.Stdout))
                return Outcome(MdeCommitPending.NoIdentity);

            // Paths that resolve outside the root start with ".." and are dropped.
            var candidates = written.Keys.Select(p => Rel(root, p)).Where(r => !r.StartsWith("..")).Distinct().ToList();
            var paths = new List<string>();
            var untracked = new List<string>();
            string message;
            string commitBody;
            GitResult commit;
            MdeCommitPending pending;
            string pendingDetail;
            foreach (var rel in candidates)
            {
                // check-ignore exits with 0 when the path is ignored.
                if ((await _git.RunAsync(root, ["check-ignore", "-q", "--", rel])).ExitCode == 0) continue; // ignored by git: never committed
                var status = await _git.RunAsync(root, ["status", "--porcelain", "--", rel]);
                var porcelain = (status.Stdout ?? string.Empty).Trim();
                // Empty porcelain output means the file has no change to commit.
                if (porcelain.Length == 0) continue;
                paths.Add(rel);
                // "??" marks an untracked file. git commit with a pathspec does not pick up
                // untracked files, so they are added first.
                if (porcelain.StartsWith("??")) untracked.Add(rel);
            }
            if (paths.Count == 0) return Outcome(MdeCommitPending.NothingToSave, files: candidates);
            if (untracked.Count > 0)
            {
                var add = await _git.RunAsync(root, ["add", "--", .. untracked]);
                if (!add.Ok) return Outcome(MdeCommitPending.CommitFailed, add.Describe(), paths);
            }

            // Reasons cover only the paths actually committed, not ignored or unchanged ones.
            var reasons = written
                .Where(kv => paths.Contains(Rel(root, kv.Key)))
                .Select(kv => kv.Value)
                .Distinct()
                .ToList();
            // For example, reasons "a" and "b" give "MDE: a; b". PushIfSafeAsync uses the prefix
            // to tell MDE's commits from the user's.
            message = MessagePrefix + string.Join("; ", reasons.Select(r => r.It).Distinct());
            commitBody = "File di MDE salvati da MDE:\n" + string.Join("\n", paths.Select(p => "- " + p));
            // --only commits just these paths from the work tree, whatever else is staged, and the
            // rest of the index stays as it was.
            commit = await _git.RunAsync(root, ["commit", "--only", "-m", message, "-m", commitBody, "--", .. paths]);
            if (!commit.Ok) return Outcome(MdeCommitPending.CommitFailed, commit.Describe(), paths);
            if (push)
            {
                (pending, pendingDetail) = await PushIfSafeAsync(root);
            }
            else
            {
                // Before a pull there is no push; the commit goes out with the user's next push.
                pending = MdeCommitPending.BeforePull;
                pendingDetail = null;
            }
            return new MdeAutoCommitResult
            {
                RepositoryRoot = root,
                Files = paths,
                Reasons = reasons,
                Committed = true,
                CommitMessage = message,
                Pushed = pending == MdeCommitPending.None,
                PendingKind = pending,
                PendingDetail = pendingDetail
            };
        }

        /// <summary>
        /// Pushes only when the remote has not moved and every unpushed commit is MDE's own;
        /// otherwise the push is left to the user's next pull or push.
        /// It returns WHY it did not push, named; <see cref="MdeCommitPending.None"/> is the
        /// only case where it did.
        /// </summary>
        private async Task<(MdeCommitPending Pending, string Detail)> PushIfSafeAsync(string root)
        {
            // For example, a branch tracking "origin/main" prints "origin/main", and the part
            // before the first slash is the remote.
            var upstream = await _git.RunAsync(root, ["rev-parse", "--abbrev-ref", "--symbolic-full-name", "@{u}"]);
            if (!upstream.Ok || string.IsNullOrWhiteSpace(upstream.Stdout))
                return (MdeCommitPending.NoUpstream, null);
            var up = upstream.Stdout.Trim();
            var slash = up.IndexOf('/');
            // With no slash, or one at the start, there is no remote name to fetch or push.
            if (slash <= 0) return (MdeCommitPending.NoUpstream, up);
            string remote = up[..slash];
            // This is empty on a detached HEAD, which leaves no branch to push.
            string branch = (await _git.RunAsync(root, ["symbolic-ref", "--short", "HEAD"])).Stdout?.Trim();
            if (string.IsNullOrEmpty(branch)) return (MdeCommitPending.NoUpstream, null);
            // The transport comes from a scope of its own, disposed when this method returns.
            using var scope = _scopes.CreateScope();
            var transport = scope.ServiceProvider.GetRequiredService<INativeGitTransport>();
            var fetch = await transport.FetchAsync(root, remote);
            if (!fetch.Ok) return (MdeCommitPending.RemoteNotReachable, fetch.Stderr);
            // The fetch comes first, so @{u} is fresh. Any count other than "0" means the remote
            // has commits that HEAD lacks, and a failed count is treated the same way.
            var behind = await _git.RunAsync(root, ["rev-list", "--count", "HEAD..@{u}"]);
            if (!behind.Ok || behind.Stdout.Trim() != "0") return (MdeCommitPending.RemoteHasNews, null);
            // Pushing now would also carry the user's own unpushed commits: when any commit
            // ahead of the remote is not MDE's, the push waits for the user.
            var ahead = await _git.RunAsync(root, ["log", "--format=%s", "@{u}..HEAD"]);
            // These are the subjects of every commit ahead of the upstream. One without the prefix
            // is the user's, so the push waits.
            if ((ahead.Stdout ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Any(s => !s.StartsWith(MessagePrefix, StringComparison.Ordinal)))
                return (MdeCommitPending.UserCommitsToPublish, null);
            var push = await transport.PushAsync(root, remote, branch);
            return push.Ok ? (MdeCommitPending.None, null) : (MdeCommitPending.PushFailed, push.Stderr);
        }

        private static string FindRepositoryRoot(string fullPath)
        {
            // The walk starts from the file's folder and stops at the nearest folder holding .git,
            // so a file in a nested repository belongs to the inner one.
            for (var d = Path.GetDirectoryName(Path.GetFullPath(fullPath)); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
            {
                var git = Path.Combine(d, ".git");
                // .git may be a file, as in a worktree or submodule.
                if (Directory.Exists(git) || File.Exists(git)) return d;
            }
            return null;
        }

        private static bool IsOwned(string repositoryRoot, string fullPath)
        {
            // Walks up from the file's folder to the repository root, looking for the
            // record of MDE's owned files that names this file.
            var dir = Path.GetDirectoryName(Path.GetFullPath(fullPath));
            var stop = Path.GetFullPath(repositoryRoot).TrimEnd(Path.DirectorySeparatorChar);
            for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                if (MdeOwnedFiles.Find(dir, fullPath) != null) return true;
                // The root itself is checked before stopping. A file outside the root walks up to
                // the top of the drive and ends false.
                if (string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), stop, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return false;
        }

        /// <summary>
        /// Paths use forward slashes, the way git prints and takes them and the way the notices
        /// show them.
        /// </summary>
        private static string Rel(string root, string fullPath) =>
            Path.GetRelativePath(root, fullPath).Replace('\\', '/');
    }
}
