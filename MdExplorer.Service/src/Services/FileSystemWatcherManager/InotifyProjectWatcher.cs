using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MdExplorer.Services.FileSystemWatcherManager;

/// <summary>
/// Watcher di un progetto per target (linux: inotify) che decide QUALI directory guardare applicando una
/// regola volta per volta e REISPETTANDOLA SUBITO sulle directory nuove (inclusi i renames di directory,
/// che inotify segue da soli): una directory che non deve essere guardata va accettata (per non perdere il
/// progetto) ma non viene messa sotto watch, e le directory che ci finiscono dentro non vengono nemmeno
/// attraversate. Niente trusted immutato: le regole si aggiornano cambiando ciò che shouldWatch restituisce
/// (e chiamando <see cref="Resync"/> quando la fonte cambia).
///
/// Perché non FileSystemWatcher su Linux: aggiunge le sottocartelle DOPO averle lette, quindi quelle
/// scartate dalla "regola" restano sotto watch. Perché non FileSystemWatcher "filtrato" in ritorno: non vede MAI le create/rename delle
/// directory appena messe sotto watch, quindi le directory nuove restano non monitorate e si perdono le
/// modifiche dei file che dentro ci nascono (caso concreto: cartelle di worktree git create dall'agent).
///
/// Un watch inotify per directory guardata, tutti sullo stesso fd. Thread dedicato per il project, poi
/// stesso contratto di <see cref="FilteredProjectWatcher"/>.
/// </summary>
public sealed class InotifyProjectWatcher : IProjectWatcher
{
    /// <summary>
    /// Linux inotify flags. Mask is what every directory watch asks for. IN_ONLYDIR makes the add
    /// fail if the path is no longer a directory, IN_DONT_FOLLOW never watches through a symlink,
    /// and IN_EXCL_UNLINK drops events for files already unlinked.
    /// </summary>
    private const uint IN_MODIFY = 0x00000002;
    private const uint IN_MOVED_FROM = 0x00000040;
    private const uint IN_MOVED_TO = 0x00000080;
    private const uint IN_CREATE = 0x00000100;
    private const uint IN_DELETE = 0x00000200;
    private const uint IN_DELETE_SELF = 0x00000400;
    private const uint IN_MOVE_SELF = 0x00000800;
    /// <summary>
    /// IN_Q_OVERFLOW, IN_IGNORED and IN_ISDIR are never requested; the kernel only sets them in the
    /// masks of the events it reports.
    /// </summary>
    private const uint IN_Q_OVERFLOW = 0x00004000;
    private const uint IN_IGNORED = 0x00008000;
    private const uint IN_ONLYDIR = 0x01000000;
    private const uint IN_DONT_FOLLOW = 0x02000000;
    private const uint IN_EXCL_UNLINK = 0x04000000;
    private const uint IN_ISDIR = 0x40000000;
    private const uint Mask = IN_CREATE | IN_DELETE | IN_MODIFY
        | IN_MOVED_FROM | IN_MOVED_TO | IN_DELETE_SELF | IN_MOVE_SELF | IN_ONLYDIR | IN_DONT_FOLLOW | IN_EXCL_UNLINK;

    /// <summary>
    /// Non-blocking, so a read after a spurious wakeup returns at once instead of stalling the
    /// reader thread. Close-on-exec keeps the descriptor out of child processes.
    /// </summary>
    private const int IN_CLOEXEC = 0x00080000;
    private const int IN_NONBLOCK = 0x00000800;
    /// <summary>
    /// errno from inotify_add_watch when fs.inotify.max_user_watches is exhausted.
    /// </summary>
    private const int ENOSPC = 28;
    private const int POLLIN = 0x0001;

    private readonly System.Func<string, bool> _shouldWatch;
    private readonly object _lock = new();
    /// <summary>
    /// Two-way map between watch descriptors and paths, changed only under _lock. Events carry just
    /// the wd; the reverse map answers "already watched?" and drives subtree moves.
    /// </summary>
    private readonly Dictionary<int, string> _pathByWd = new();
    private readonly Dictionary<string, int> _wdByPath = new(System.StringComparer.Ordinal);
    private Thread _reader;
    private int _fd;
    private volatile bool _disposed;
    /// <summary>
    /// The watch-limit error is raised once per instance, not once per directory that fails.
    /// </summary>
    private bool _limitReported;

    public string RootPath { get; }
    public bool EnableRaisingEvents { get; set; } = true;
    public int WatchedDirectories { get { lock (_lock) return _wdByPath.Count; } }

    public event FileSystemEventHandler Changed;
    public event FileSystemEventHandler Created;
    public event FileSystemEventHandler Deleted;
    public event RenamedEventHandler Renamed;
    public event ErrorEventHandler Error;

    public InotifyProjectWatcher(string rootPath, System.Func<string, bool> shouldWatch)
    {
        // Paths are joined with '/' everywhere, so a trailing slash would break the root
        // comparisons and the prefix matches.
        RootPath = Path.GetFullPath(rootPath).TrimEnd('/');
        _shouldWatch = shouldWatch;
        _fd = inotify_init1(IN_CLOEXEC | IN_NONBLOCK);
        if (_fd < 0)
        {
            throw new IOException(
                $"inotify_init1 failed (errno {Marshal.GetLastWin32Error()}): too many inotify instances? (fs.inotify.max_user_instances)");
        }
    }

    public void Start()
    {
        // A second Start does nothing, so the tree is scanned once and only one reader thread
        // runs.
        if (_reader != null)
        {
            return;
        }
        // Watches are added before the reader starts; events meanwhile wait in the fd queue.
        AddTree(RootPath, isRoot: true);
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "inotify " + Path.GetFileName(RootPath) };
        _reader.Start();
    }

    public void Resync()
    {
        // escono le directory non più guardabili; quelle che restano vengono allineate alle regole (le cartelle
        // contenitore "trusted" possono essere diventate un repo git, o viceversa). Alle nuove ci pensa AddTree.
        lock (_lock)
        {
            // ToList takes a snapshot because Remove changes the dictionary. The root is always
            // kept, whatever the rule says.
            foreach (var (dir, wd) in _wdByPath.ToList())
            {
                if (dir != RootPath && !WatchAllowed(dir))
                {
                    Remove(dir, wd);
                }
            }
        }
        // Already watched folders are still walked again, so folders the rule now allows get their
        // watches.
        AddTree(RootPath, isRoot: true);
    }

    private void AddTree(string dir, bool isRoot = false)
    {
        // Depth-first with an explicit stack, so deep trees cannot overflow the call stack.
        var todo = new Stack<string>();
        todo.Push(dir);
        while (todo.Count > 0)
        {
            var d = todo.Pop();
            // Only the root of a root walk skips the rule; a directory reached through an event is
            // always checked.
            if (!isRoot || d != RootPath)
            {
                if (!WatchAllowed(d))
                {
                    continue; // non guardata e non attraversata (es. .git di un worktree)
                }
            }
            if (!AddWatch(d))
            {
                continue; // errore/limite: nessuna directory sotto watch qui, non si scende
            }
            System.Collections.Generic.List<DirectoryInfo> children;
            try
            {
                // Symlinked folders are skipped, like IN_DONT_FOLLOW, so link loops cannot make
                // the walk revisit a tree.
                children = new DirectoryInfo(d).EnumerateDirectories()
                    .Where(x => x.LinkTarget == null)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that vanished or cannot be read keeps its own watch, but its children
                // are not visited.
                continue;
            }
            foreach (var child in children)
            {
                todo.Push(child.FullName);
            }
        }
    }

    /// <summary>
    /// A throwing rule counts as "do not watch" and is reported through Error, so it stops neither
    /// the walk nor the reader thread.
    /// </summary>
    private bool WatchAllowed(string dir)
    {
        try
        {
            return _shouldWatch(dir);
        }
        catch (System.Exception ex)
        {
            Raise(Error, new ErrorEventArgs(new IOException("rule for " + dir + " failed: " + ex.Message, ex)));
            return false;
        }
    }

    private bool AddWatch(string dir)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return false;
            }
            // Returns true so the caller still walks the folder's children; Resync relies on this.
            if (_wdByPath.ContainsKey(dir))
            {
                return true;
            }
            // This runs under _lock with the _disposed check, so Dispose cannot close the fd
            // between the check and the call.
            var wd = inotify_add_watch(_fd, dir, Mask);
            if (wd < 0)
            {
                if (Marshal.GetLastWin32Error() == ENOSPC && !_limitReported)
                {
                    _limitReported = true;
                    Raise(Error, new ErrorEventArgs(new IOException(
                        "inotify watch limit reached (fs.inotify.max_user_watches) while watching " + dir + ": some folders are not watched")));
                }
                return false;
            }
            // inotify_add_watch returns the existing wd when the inode is already watched, for
            // example a folder reached under a new path. The old path is dropped so each wd maps
            // to one path.
            if (_pathByWd.TryGetValue(wd, out var old) && old != dir)
            {
                _wdByPath.Remove(old);
            }
            _pathByWd[wd] = dir;
            _wdByPath[dir] = wd;
            return true;
        }
    }

    /// <summary>
    /// Callers hold _lock.
    /// </summary>
    private void Remove(string path, int wd)
    {
        inotify_rm_watch(_fd, wd);
        _pathByWd.Remove(wd);
        _wdByPath.Remove(path);
    }

    private void MoveSubtree(string from, string to)
    {
        lock (_lock)
        {
            // The "/" suffix keeps a sibling like /p/ab from matching /p/a. Example: from /p/a, to
            // /p/b rewrites /p/a/x as /p/b/x. The wd stays valid because inotify follows the
            // inode.
            foreach (var (p, wd) in _wdByPath.Where(x => x.Key == from || x.Key.StartsWith(from + "/", System.StringComparison.Ordinal)).ToList())
            {
                var np = to + p.Substring(from.Length);
                _wdByPath.Remove(p);
                _wdByPath[np] = wd;
                _pathByWd[wd] = np;
            }
        }
    }

    private void ForgetSubtree(string dir)
    {
        lock (_lock)
        {
            foreach (var (p, wd) in _wdByPath.Where(x => x.Key == dir || x.Key.StartsWith(dir + "/", System.StringComparison.Ordinal)).ToList())
            {
                Remove(p, wd);
            }
        }
    }

    private void ReadLoop()
    {
        // Each event is a 16-byte header followed by a name padded with NULs, so one read can hold
        // many events.
        var buf = new byte[64 * 1024];
        // MOVED_FROM in attesa del suo MOVED_TO: (cookie, percorso, isDirectory)
        (uint cookie, string path, bool isDir)? pending = null;
        while (!_disposed)
        {
            var pfd = new PollFd { fd = _fd, events = POLLIN };
            var ready = poll(ref pfd, 1, 200); // 200ms: cadenza per controllare il dispose
            if (_disposed)
            {
                break;
            }
            // A MOVED_FROM still unmatched at a timeout becomes a delete, so a move out of the
            // tree is reported within about one poll interval.
            if (ready <= 0)
            {
                // MOVED_FROM senza MOVED_TO entro il quantum: era un move verso fuori watch
                if (pending != null)
                {
                    var p = pending.Value;
                    pending = null;
                    MovedAway(p.path, p.isDir);
                }
                continue;
            }
            var n = (int)read(_fd, buf, buf.Length);
            if (n <= 0)
            {
                continue;
            }
            var offset = 0;
            // Each record holds wd, mask, cookie and name length, then len bytes of name. Example:
            // len 16 advances the offset by 32.
            while (offset + 16 <= n)
            {
                var wd = BitConverter.ToInt32(buf, offset);
                var mask = BitConverter.ToUInt32(buf, offset + 4);
                var cookie = BitConverter.ToUInt32(buf, offset + 8);
                var len = (int)BitConverter.ToUInt32(buf, offset + 12);
                // il campo name può contenere NUL di padding oltre la fine del nome
                var name = len > 0 ? Encoding.UTF8.GetString(buf, offset + 16, len).TrimEnd('\0') : string.Empty;
                offset += 16 + len;

                // An overflow carries no usable wd, so it is handled before the wd lookup.
                if ((mask & IN_Q_OVERFLOW) != 0)
                {
                    Raise(Error, new ErrorEventArgs(new InternalBufferOverflowException("inotify queue overflow: events were lost")));
                    continue;
                }
                string dir;
                lock (_lock)
                {
                    if (!_pathByWd.TryGetValue(wd, out dir))
                    {
                        continue; // watch già rimossa
                    }
                }
                // The path entry is removed only if it still points to this wd. After a move or a
                // re-add, the path may already belong to another watch.
                if ((mask & IN_IGNORED) != 0)
                {
                    // la directory non c'è più (o il kernel ha lasciato andare il watch)
                    lock (_lock)
                    {
                        _pathByWd.Remove(wd);
                        if (_wdByPath.TryGetValue(dir, out var current) && current == wd)
                        {
                            _wdByPath.Remove(dir);
                        }
                    }
                    continue;
                }
                if ((mask & (IN_DELETE_SELF | IN_MOVE_SELF)) != 0)
                {
                    continue; // la directory è se stessa monitorata: eventi del padre
                }
                var isDir = (mask & IN_ISDIR) != 0;
                // An empty name means the event concerns the watched directory itself.
                var full = name.Length == 0 ? dir : dir + "/" + name;

                // un move in sospeso non accoppiato: consegnalo come delete (+create se la destinazione
                // arriva dopo, come oggi)
                if (pending != null && !((mask & IN_MOVED_TO) != 0 && cookie == pending.Value.cookie))
                {
                    var p = pending.Value;
                    pending = null;
                    MovedAway(p.path, p.isDir);
                }

                // A MOVED_FROM waits for the MOVED_TO with the same cookie. Any other event that
                // arrives first ends the wait.
                if ((mask & IN_MOVED_FROM) != 0)
                {
                    pending = (cookie, full, isDir);
                }
                else if ((mask & IN_MOVED_TO) != 0)
                {
                    if (pending != null && pending.Value.cookie == cookie)
                    {
                        var from = pending.Value;
                        pending = null;
                        if (isDir)
                        {
                            // Renamed into a place the rule forbids: the whole subtree is dropped.
                            // Otherwise existing watches move to the new paths, and AddTree adds
                            // any subfolder now allowed there.
                            if (WatchAllowed(full))
                            {
                                MoveSubtree(from.path, full);
                                AddTree(full);
                            }
                            else
                            {
                                ForgetSubtree(from.path);
                            }
                        }
                        RaiseRenamed(full, from.path);
                    }
                    else
                    {
                        // Moved in from outside the watched tree, so none of its folders have
                        // watches yet.
                        if (isDir)
                        {
                            AddTree(full);
                        }
                        RaiseFs(Created, WatcherChangeTypes.Created, full);
                    }
                }
                else if ((mask & IN_CREATE) != 0)
                {
                    if (isDir)
                    {
                        // Subfolders created before this watch existed raise no events. The scan
                        // watches them but raises no Created for them.
                        AddTree(full);
                    }
                    RaiseFs(Created, WatcherChangeTypes.Created, full);
                }
                else if ((mask & IN_DELETE) != 0)
                {
                    if (isDir)
                    {
                        // Watches below are removed now rather than waiting for each IN_IGNORED.
                        ForgetSubtree(full);
                    }
                    RaiseFs(Deleted, WatcherChangeTypes.Deleted, full);
                }
                else if ((mask & IN_MODIFY) != 0 && !isDir)
                {
                    // Modifications of directories are not reported.
                    RaiseFs(Changed, WatcherChangeTypes.Changed, full);
                }
            }
        }
    }

    private void MovedAway(string path, bool isDir)
    {
        if (isDir)
        {
            ForgetSubtree(path);
        }
        RaiseFs(Deleted, WatcherChangeTypes.Deleted, path);
    }

    private void RaiseFs(FileSystemEventHandler handler, WatcherChangeTypes type, string fullPath)
    {
        if (!EnableRaisingEvents || handler == null)
        {
            return;
        }
        // Split into directory and name so consumers get the full path back with Path.Combine.
        var directory = Path.GetDirectoryName(fullPath);
        Raise(handler, new FileSystemEventArgs(type, directory, Path.GetFileName(fullPath)));
    }

    private void RaiseRenamed(string fullPath, string oldFullPath)
    {
        if (!EnableRaisingEvents || Renamed == null)
        {
            return;
        }
        var directory = Path.GetDirectoryName(fullPath);
        // OldName is relative to the new directory. Example: new /p/b/x.md and old /p/a/x.md give
        // "../a/x.md".
        var args = new RenamedEventArgs(WatcherChangeTypes.Renamed, directory, Path.GetFileName(fullPath), Path.GetRelativePath(directory, oldFullPath));
        try
        {
            // Subscriber exceptions are swallowed so the reader thread keeps running.
            Renamed(this, args);
        }
        catch
        {
        }
    }

    // mai propagare eccezioni di un subscriber nel thread di reader
    private void Raise(FileSystemEventHandler handler, FileSystemEventArgs args)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch
        {
        }
    }

    private void Raise(ErrorEventHandler handler, ErrorEventArgs args)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so the reader leaves within one poll interval and AddWatch refuses new
        // watches. Join waits at most one second.
        _disposed = true;
        _reader?.Join(1000);
        // Closed under _lock so the fd cannot vanish during an AddWatch; closing it releases every
        // watch.
        lock (_lock)
        {
            // tutti i watch spariscono con l'fd
            close(_fd);
            _fd = -1;
            _pathByWd.Clear();
            _wdByPath.Clear();
        }
    }

    /// <summary>
    /// Same layout as struct pollfd: int fd, then short events and short revents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int fd;
        public short events;
        public short revents;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read errno after each call.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int inotify_init1(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int inotify_add_watch(int fd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint mask);

    [DllImport("libc", SetLastError = true)]
    private static extern int inotify_rm_watch(int fd, int wd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fds, nuint nfds, int timeout);
}
